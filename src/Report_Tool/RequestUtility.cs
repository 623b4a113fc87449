/*
 * Builds the form body for a login request and extracts the server's error text from a failed
 * login page; also holds the tool's user settings.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System;
using Report_Tool.Properties;
using System.Web;
namespace Report_Tool
{
    public static class RequestUtility
    {
        public static string GetLoginFormData(string name, string pw)
        {
            // Only name and password are URL-encoded; the other values are fixed strings, and
            // login is the current Unix time in seconds, so the body differs on every call.
            var pairs = new Dictionary<string, string>()
            {
                 {
                     "name", System.Web.HttpUtility.UrlEncode(name)
                 },
                 {
                     "password", System.Web.HttpUtility.UrlEncode(pw)
                 },
                 {
                     "s1", "Login"
                 },
                 {
                     "w", "1095:730"
                 },
                 {
                     "login",
                     DateTimeOffset.Now.ToUnixTimeSeconds().ToString()
                 },
                 {
                     "lowRes", "0"
                 }
            };
            var builder = new StringBuilder();
            // count tracks the 1-based position so an ampersand goes between pairs but not after
            // the last: with six pairs, five are written, ending in lowRes=0.
            var count = 1;
            foreach (var pair in pairs)
            {
                builder.Append(pair.Key + "=" + pair.Value);
                if (count != pairs.Count)
                {
                    builder.Append("&");
                }
                count++;
            }
            return builder.ToString();
        }
        public static string GetLoginError(string response)
        {
            // The lazy group stops at the first closing div, and without Singleline the dot does
            // not cross a newline, so a message split over lines is not matched.
            var regex = new Regex("<div class=\"error LTR\">(.*?)<\\/div>");
            var match = regex.Match(response);
            if (!match.Success)
            {
                Console.WriteLine(Resources.ErrorLoginError);
            }
            // On no match the failure is only logged; Groups[1].Value is then an empty string,
            // which callers receive instead of null.
            return match.Groups[1].Value;
        }
    }
    public class ToolSetting
    {
        public UILanguage Language { get; set; }
        /// <summary>
        /// Each numeric limit stays at -1 unless it is set.
        /// </summary>
        public int MaximumConcurrentTasks { get; set; } = -1;
        public int TaskTimeout { get; set; } = -1;
        public int RandomDelayUpperBound { get; set; } = -1;
    }
}
