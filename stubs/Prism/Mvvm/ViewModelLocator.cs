// Stands in for Prism (not served here): the view model wiring that 21 XAML pages switch on with
// prism:ViewModelLocator.AutowireViewModel. Written from the app's callers.
using System;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    /// <summary>
    /// Finds the view model type of a view, and has it built.
    /// </summary>
    public static class ViewModelLocationProvider
    {
        private static Func<Type, Type> viewTypeToViewModelType;

        /// <summary>
        /// Builds a view model of the given type for the given view; set by the application.
        /// </summary>
        internal static Func<object, Type, object> ViewModelFactory;

        /// <summary>
        /// Sets the rule that maps a view type to its view model type; a null result means the
        /// view has no view model.
        /// </summary>
        public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type> viewTypeToViewModelTypeResolver)
        {
            viewTypeToViewModelType = viewTypeToViewModelTypeResolver;
        }

        internal static object CreateViewModel(object view)
        {
            Type viewModelType = viewTypeToViewModelType?.Invoke(view.GetType());
            return viewModelType == null ? null : ViewModelFactory(view, viewModelType);
        }
    }

    /// <summary>
    /// The attached property that gives a page its view model as BindingContext.
    /// </summary>
    public static class ViewModelLocator
    {
        /// <summary>
        /// Set to true in the page's XAML; the view model is built while InitializeComponent runs.
        /// </summary>
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool), typeof(ViewModelLocator), false, propertyChanged: OnAutowireViewModelChanged);

        /// <summary>
        /// Reads the attached property.
        /// </summary>
        public static bool GetAutowireViewModel(BindableObject bindable)
        {
            return (bool)bindable.GetValue(AutowireViewModelProperty);
        }

        /// <summary>
        /// Writes the attached property.
        /// </summary>
        public static void SetAutowireViewModel(BindableObject bindable, bool value)
        {
            bindable.SetValue(AutowireViewModelProperty, value);
        }

        private static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool)newValue)
            {
                object viewModel = ViewModelLocationProvider.CreateViewModel(bindable);
                if (viewModel != null)
                {
                    bindable.BindingContext = viewModel;
                }
            }
        }
    }
}
