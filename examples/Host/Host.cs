/*
 * Runs a script of calls against a single PdfSignImp, so state one call sets is seen by the next.
 * Each line is expanded for environment variables, split into words, matched to a PdfSignInterface
 * method by name and argument count, converted to the parameter types and invoked. The call and
 * its result or error are printed. The exit code is 2 for bad usage, 1 when any call fails and 0
 * when all succeed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WeldaLia.Host
{
    /// <summary>
    /// Does the COM host's part: runs a script of calls, one a line (method name, then its
    /// arguments, quoted when they hold spaces; %NAME% takes an environment variable), on one
    /// PdfSignImp instance through PdfSignInterface, and prints each call with its result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Host.exe SCRIPT");
                return 2;
            }
            PdfSignInterface pdfSign = new PdfSignImp();
            int failed = 0;
            foreach (string line in File.ReadAllLines(args[0]))
            {
                // Variables are expanded before splitting, so a value holding spaces becomes
                // several words unless its %NAME% stands inside quotes.
                List<string> words = Split(Environment.ExpandEnvironmentVariables(line.Trim()));
                if (words.Count == 0 || words[0].StartsWith("#"))
                    continue;
                // An argument longer than 40 characters is shown as its first 37 characters plus
                // "...", so a long Base64 image stays short in the log.
                string shown = words[0] + "(" + string.Join(", ", words.Skip(1).Select(w => w.Length > 40 ? w.Substring(0, 37) + "..." : w)) + ")";
                // Only the method name and the argument count are matched. Among overloads with
                // the same count, the one GetMethods happens to list first is used, and that order
                // is not defined.
                MethodInfo method = typeof(PdfSignInterface).GetMethods()
                    .FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == words.Count - 1);
                if (method == null)
                {
                    Console.WriteLine(shown + " -> no such method");
                    failed++;
                    continue;
                }
                try
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    object[] values = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                        values[i] = Convert.ChangeType(words[i + 1], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                    Console.WriteLine(shown + " -> " + method.Invoke(pdfSign, values));
                }
                catch (Exception e)
                {
                    // Invoke wraps an exception thrown inside the method in a
                    // TargetInvocationException, so it is unwrapped here to print the method's own
                    // exception.
                    Exception cause = e is TargetInvocationException ? e.InnerException : e;
                    Console.WriteLine(shown + " -> " + cause.GetType().Name + ": " + cause.Message);
                    failed++;
                }
            }
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// A quote toggles quoting and is dropped, and it always starts a word. So "" gives an
        /// empty argument and a" b"c gives the one word "a bc". An unclosed quote runs to the end
        /// of the line.
        /// </summary>
        static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (word != null)
                        words.Add(word.ToString());
                    word = null;
                }
                else
                {
                    word = (word ?? new StringBuilder()).Append(c);
                }
            }
            if (word != null)
                words.Add(word.ToString());
            return words;
        }
    }
}
