/*
 * Keeps a single process-wide Android context in a static field, which other code reads after it
 * has been set.
 */
using Android.Content;

namespace DordaTec
{
    public static class AppContextProvider
    {
        private static Context context;

        public static void SetContext(Context c)
        {
            context = c;
        }

        public static Context GetAppContext()
        {
            // Returns null until SetContext has been called.
            return context;
        }
    }
}
