using System;

namespace Update.Win
{
    static class Program
    {
        /// <summary>
        /// App's constructor does the update and exits.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Main returns once the constructor does, and the process ends.
            new App();
        }
    }
}
