/*
 * Runs a line-driven command shell over standard input: the first word of each line picks a method
 * on the site manager or the account store, the other space-separated words become its arguments,
 * and the result is printed, with False for any failure.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;

namespace WebHostTools
{
    class Program
    {
        public static void Main()
        {
            WmiAccountManager sites = new WmiAccountManager();
            HostAccountStore accounts = new HostAccountStore();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    string[] words = line.Split(' ');
                    // Substring(6) drops "Query " so the rest of the line, spaces included, goes
                    // whole as the query text, and each match prints its Name.
                    if (words[0] == "Query")
                        foreach (ManagementObject found in sites.Query(line.Substring(6))) Console.WriteLine(found["Name"]);
                    else
                        Console.WriteLine(Run(words, sites, accounts));
                }
                catch
                {
                    Console.WriteLine(false);
                }
            }
        }

        private static object Run(string[] words, params object[] targets)
        {
            foreach (object target in targets)
                foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // A method matches by name and by parameter count equal to the words after the
                    // first; sites is searched before accounts.
                    if (method.Name != words[0] || parameters.Length != words.Length - 1) continue;
                    // A string[] parameter takes one word split on commas; other types go through
                    // Convert.ChangeType, so "notanumber" for an int throws and the catch prints
                    // False.
                    object[] arguments = parameters.Select((parameter, i) => parameter.ParameterType == typeof(string[])
                        ? words[i + 1].Split(',')
                        : Convert.ChangeType(words[i + 1], parameter.ParameterType)).ToArray();
                    return method.Invoke(target, arguments);
                }
            return false;
        }
    }
}
