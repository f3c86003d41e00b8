using System;

namespace Circuit
{
    /// <summary>
    /// What the core needs from the application that hosts it.
    /// </summary>
    public interface IApp
    {
        /// <summary>
        /// The address of the app's web site, where circuits are shared.
        /// </summary>
        string Url { get; }
        string FullName { get; }
        string Version { get; }
        bool IsTrial { get; }
        UserInterfaceIdiom UserInterfaceIdiom { get; }

        /// <summary>
        /// Runs the action on the user interface thread.
        /// </summary>
        void BeginForeground(Action action);

        /// <summary>
        /// Runs the action on a background thread.
        /// </summary>
        void BeginBackground(Action action);
    }
}
