/*
 * Configures the add-in from name=value command-line arguments and runs it once. Each value goes
 * to every property whose AddInParameter name matches exactly. The options of each drop-down
 * parameter are then printed, and Run's result becomes the exit code: 0 for true and 1 for false.
 */
using Dynamicweb.DataIntegration.ScheduledTaskAddIns.ExportDataCustomRequestAddin;
using Dynamicweb.Extensibility.AddIns;
using Dynamicweb.Extensibility.Editors;
using System;
using System.Collections;
using System.Reflection;

namespace Example
{
    // Does the host platform's scheduler's part for one scheduled task, with the current directory as the site root.
    public class Program
    {
        public static int Main(string[] args)
        {
            var addin = new ExportDataCustomRequestAddin();
            PropertyInfo[] properties = addin.GetType().GetProperties();
            foreach (string argument in args)
            {
                // Splits at the first '=': "a=b=c" gives name "a" and value "b=c". An argument
                // without '=' makes Substring throw.
                string name = argument.Substring(0, argument.IndexOf('='));
                string value = argument.Substring(name.Length + 1);
                foreach (PropertyInfo property in properties)
                {
                    var parameter = property.GetCustomAttribute<AddInParameterAttribute>();
                    if (parameter != null && parameter.Name == name)
                    {
                        // Boolean.Parse accepts only true or false, in any letter case. Every
                        // other property gets the raw string.
                        property.SetValue(addin, property.PropertyType == typeof(bool) ? (object)Boolean.Parse(value) : value);
                    }
                }
            }

            foreach (PropertyInfo property in properties)
            {
                var editor = property.GetCustomAttribute<AddInParameterEditorAttribute>();
                if (editor != null && editor.EditorType == typeof(DropDownParameterEditor))
                {
                    string name = property.GetCustomAttribute<AddInParameterAttribute>().Name;
                    foreach (DictionaryEntry option in addin.GetOptions(name))
                    {
                        Console.WriteLine(name + ": " + option.Key + " = " + option.Value);
                    }
                }
            }

            return addin.Run() ? 0 : 1;
        }
    }
}
