using System;
using System.Globalization;

namespace Brabevik
{
    public static class GetText
    {
        /// <summary>
        /// The catalog of the current UI culture.
        /// </summary>
        public static Catalog L
        {
            // A new Catalog on each read, so a change of CurrentUICulture takes effect at once.
            get { return new Catalog(CultureInfo.CurrentUICulture); }
        }

        /// <summary>
        /// No translation ships, so a message is its own translation.
        /// </summary>
        public class Catalog
        {
            private readonly CultureInfo _culture;

            public Catalog(CultureInfo culture)
            {
                _culture = culture;
            }

            public string _(string message, params object[] args)
            {
                // Without args the message is not formatted, so braces in it need no escaping.
                return args.Length == 0 ? message : String.Format(_culture, message, args);
            }
        }
    }
}
