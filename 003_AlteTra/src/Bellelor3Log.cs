/*
 * Appends a timestamped line of text to a per-day file in the given directory, creating the
 * directory first if it is absent.
 */
using System;
using System.IO;
using System.Threading;

namespace AlteTra
{
    public static class Bellelor3Log
    {
        public static void Log(string text, string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            int count = 0;
            // Each failed write waits 50 ms and tries again, up to 500 attempts (about 25
            // seconds), after which the text is dropped without raising an error.
            do
            {
                try
                {
                    using (var writer = new StreamWriter(path + @"\bellelor_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", append: true))
                    {
                        writer.WriteLine("{0}: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), text);
                    }
                    break;
                }
                catch
                {
                    Thread.Sleep(50);
                    count++;
                }
            } while (count < 500);
        }
    }
}
