/*
 * Extension helpers on IApp. Bounce sleeps for the given time inside a BeginBackground callback
 * and then hands the action to BeginForeground. Each Is* check compares UserInterfaceIdiom with
 * one idiom value.
 */
using System;
using System.Threading;

namespace Circuit
{
    public static class AppEx
    {
        public static void Bounce(this IApp app, TimeSpan sleep, Action action)
        {
            app.BeginBackground(() =>
            {
                Thread.Sleep(sleep);
                app.BeginForeground(() =>
                {
                    action();
                });
            });
        }
        public static bool IsPhone(this IApp app)
        {
            return app.UserInterfaceIdiom == UserInterfaceIdiom.Phone;
        }
        public static bool IsPad(this IApp app)
        {
            return app.UserInterfaceIdiom == UserInterfaceIdiom.Pad;
        }
        public static bool IsDesktop(this IApp app)
        {
            return app.UserInterfaceIdiom == UserInterfaceIdiom.Desktop;
        }
    }
}
