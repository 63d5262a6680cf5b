using System;
using System.Collections.Generic;
using Engine.Win;
using Mindscape.Raygun4Net;
using SharedDesktop.Brand;
using SSCore.User;
using Brabevik;
using Brabevik.Hardware;
using Brabevik.Info;
using Brabevik.Logging;

namespace Update.Win
{
    public class App : System.Windows.Application
    {
        private RaygunClient _raygunClient;
        public App()
        {
            // Subscribed first, with the client made next, before logging setup, so a crash in any
            // later step still reaches the handler and is reported.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            _raygunClient = new RaygunClient("YOUR_RAYGUN_API_KEY");
            _raygunClient.ApplicationVersion = SSApp.VERSION_STRING + ".w";

            Log.BasicConfigure(
                System.IO.Path.Combine(AppInfo.LogDirectory, "updater.log"),
                "{Asctime} : {Category,10} : {LevelName} : {Message} : {InterestingObjects}",
                null,
                LoggingLevel.INFO,
                null);

            LogC.FileName = "updater";
            Log.Info("Application started");

            // The update runs inside the constructor, so the WPF message loop never starts and
            // OnExit is not reached on this path.
            new WinUpdateHandler().StartApplicationUpdate();

            // Flush before Environment.Exit, since buffered log lines would otherwise be lost when
            // the process ends.
            LogC.Flush();
            Environment.Exit(0);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            // Non-Exception throw objects are ignored: no report is sent and the process is not
            // forced to exit here.
            if (ex == null)
                return;

            Dictionary<string, object> customData = new Dictionary<string, object>();

            // Each block swallows its own failure so missing user or plan details still let the
            // crash report go out.
            try
            {
                _raygunClient.UserInfo = new Mindscape.Raygun4Net.Messages.RaygunIdentifierMessage(Loadable<Details>.Instance.EmailAddress)
                {
                    IsAnonymous = StringEx.IsNullOrEmpty(Loadable<Details>.Instance.EmailAddress),
                    FullName = Loadable<Details>.Instance.Name,
                    UUID = UniqueID.GenerateUniqueHardwareID()
                };
            }
            catch (Exception)
            {
            }

            try
            {
                // Logged first and inside the try, so neither a missing account nor a logging
                // failure can stop the log line or the send below.
                Log.Exception("CRASH", ex, "");

                customData["PlanName"] = Loadable<Account>.Instance.PlanName;
                customData["PlanExpiry"] = Loadable<Account>.Instance.PlanExpires;
                customData["OS"] = Environment.OSVersion.ToString();
                customData["Bitness"] = Platform.Is64BitOS ? "64" : "32";
                customData["Locale"] = System.Threading.Thread.CurrentThread.CurrentCulture.IetfLanguageTag;
                customData["Brand"] = Loadable<Config>.Instance.BrandName;
                customData["Frameworks"] = string.Join(", ", Platform.DotNetFrameworksInstalled);
                customData["CLR"] = Environment.Version.ToString();
            }
            catch (Exception)
            {
            }

            // Whatever keys were filled before a failure are still sent.
            _raygunClient.Send(ex, null, customData);
            LogC.Flush();

            Environment.Exit(1);
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            Log.Info("Application closing");
            base.OnExit(e);
        }
    }
}
