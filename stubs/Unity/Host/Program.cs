// Plain stand-in of the Unity editor program: loads the QGMiniGame plug-in into the UnityEngine/UnityEditor
// stand-in, runs a menu item (or a static method, as -executeMethod does), draws the open windows as text,
// presses buttons, edits fields and pumps EditorApplication.update, taking the options in the order given.
// UnityHost.exe <unity project dir> (<menu path> | -executeMethod <Class.Method>)
//               [--press <button caption>]... [--set <label>=<value>]... [--wait <seconds>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEditor;

static class Program
{
    const string Usage = "usage: UnityHost.exe <unity project dir> (<menu path> | -executeMethod <Class.Method>) "
        + "[--press <button caption>]... [--set <label>=<value>]... [--wait <seconds>]";

    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string project = null, menu = null, method = null;
        var steps = new List<string[]>(); // {"press", caption}, {"set", label, value} or {"wait", seconds}, in order
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "-executeMethod") method = args[++i];
                else if (a == "--press") steps.Add(new[] { "press", args[++i] });
                else if (a == "--set")
                {
                    string s = args[++i];
                    int eq = s.IndexOf('=');
                    if (eq < 0) throw new ArgumentException("--set needs <label>=<value>");
                    steps.Add(new[] { "set", s.Substring(0, eq), s.Substring(eq + 1) });
                }
                else if (a == "--wait")
                {
                    double.Parse(args[++i], CultureInfo.InvariantCulture);
                    steps.Add(new[] { "wait", args[i] });
                }
                else if (project == null) project = a;
                else if (menu == null) menu = a;
                else throw new ArgumentException("unexpected argument: " + a);
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
        if (project == null || (menu == null) == (method == null))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        Directory.SetCurrentDirectory(Path.GetFullPath(project));
        string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QGMiniGame.dll");
        EditorHost.Load(Assembly.LoadFrom(plugin));
        try
        {
            if (menu != null)
                EditorHost.ExecuteMenuItem(menu);
            else
                EditorHost.ExecuteMethod(method);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e is ArgumentException ? e.Message : e.ToString());
            return 1;
        }

        EditorHost.DrawFrame();
        foreach (string[] step in steps)
        {
            if (step[0] == "press")
                EditorHost.DrawFrame(press: step[1]);
            else if (step[0] == "set")
                EditorHost.DrawFrame(editLabel: step[1], editValue: step[2]);
            else
            {
                EditorHost.Pump(double.Parse(step[1], CultureInfo.InvariantCulture));
                EditorHost.DrawFrame();
            }
        }
        Console.Out.Flush();
        // background work of the plug-in (processes it started, their readers) does not keep the editor open
        Environment.Exit(0);
        return 0;
    }
}
