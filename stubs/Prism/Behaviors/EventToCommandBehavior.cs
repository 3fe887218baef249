// Stands in for Prism (not served here): the behavior that three XAML pages put on their WebView
// to turn its Navigating and Navigated events into view model commands. Written from its callers.
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Prism.Behaviors
{
    /// <summary>
    /// Runs Command when the named event of the element it is attached to is raised, with the
    /// event's arguments passed through EventArgsConverter as the command parameter.
    /// </summary>
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        #region Properties

        /// <summary>
        /// Bound to the command of the element's view model.
        /// </summary>
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        /// <summary>
        /// The command to run.
        /// </summary>
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// The name of the element's event.
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Turns the event's arguments into the command parameter; without it the arguments are
        /// passed as they are.
        /// </summary>
        public IValueConverter EventArgsConverter { get; set; }

        #endregion

        #region Attaching

        private EventInfo eventInfo;
        private Delegate handler;

        /// <summary>
        /// Hooks the event, and takes the element's BindingContext, which a behavior does not
        /// inherit, so the Command binding reaches the view model.
        /// </summary>
        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            eventInfo = bindable.GetType().GetRuntimeEvent(EventName);
            handler = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent)).CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(bindable, handler);
        }

        /// <summary>
        /// Unhooks what OnAttachedTo hooked.
        /// </summary>
        protected override void OnDetachingFrom(VisualElement bindable)
        {
            eventInfo.RemoveEventHandler(bindable, handler);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            BindingContext = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnBindingContextChanged(object sender, EventArgs args)
        {
            BindingContext = ((BindableObject)sender).BindingContext;
        }

        private void OnEvent(object sender, EventArgs args)
        {
            object parameter = EventArgsConverter == null ? args : EventArgsConverter.Convert(args, typeof(object), null, CultureInfo.CurrentUICulture);
            if (Command != null && Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }
        }

        #endregion
    }
}
