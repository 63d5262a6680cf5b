using System.Threading;

namespace Brabevik.Threading
{
    public static class Sleeper
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
