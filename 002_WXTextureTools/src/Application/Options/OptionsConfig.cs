/*
 * Turns command-line arguments of the form key=value into a dictionary. The rest of the run reads
 * it through getConfig and can change it through setConfig, and printOptions writes every pair to
 * the console.
 */
using System;
using System.Collections.Generic;
using wxlog;

namespace WXTextureTools.Application.Options
{
    class OptionsConfig
    {
        private Dictionary<string, string> configs;

        public OptionsConfig(string[] args)
        {
            WXLogger.log("OptionsConfig", args);
            this.configs = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                this.parseRow(args[i]);
            }
        }

        public string getConfig(string key)
        {
            if (this.configs.ContainsKey(key))
            {
                return this.configs[key];
            }
            return null;
        }

        public void setConfig(string key, string value)
        {
            this.configs[key] = value;
        }

        private void parseRow(string row)
        {
            int index = row.IndexOf("=");
            // Both key and value must be non-empty: '=x' (index 0) and 'x=' (index at the last
            // character) are dropped, as is any argument without '='. Only the first '=' splits,
            // so 'out=a=b' gives key 'out' and value 'a=b'. Nothing is trimmed, and a repeated key
            // keeps the last value.
            if (index <= 0 || index >= row.Length - 1)
            {
                return;
            }
            string key = row.Substring(0, index);
            string value = row.Substring(index + 1, row.Length - index - 1);
            this.configs[key] = value;
        }

        public void printOptions()
        {
            Console.WriteLine("<-------------Input Start------------->");
            foreach (KeyValuePair<string, string> current in this.configs)
            {
                Console.WriteLine("Key:" + current.Key + " - Value:" + current.Value);
            }
            Console.WriteLine("<-------------Input End------------->");
        }
    }
}
