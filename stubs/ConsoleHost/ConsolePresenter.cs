// Stand-in for the MvvmCross desktop presenter and the program's WPF views: keeps the open screens as a stack and
// shows the top one on the console through one generic view; reads commands and property settings from input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace ConsoleHost
{
    public class ConsolePresenter : IMvxViewPresenter
    {
        private readonly List<MvxViewModel> _screens = new List<MvxViewModel>();

        /// <summary>
        /// Only adds the view model to the list; no view is created or displayed, unlike
        /// MvvmCross's desktop presenter, which builds and shows a view for each request.
        /// </summary>
        public void Show(MvxViewModel viewModel)
        {
            lock (_screens) { _screens.Add(viewModel); }
        }

        public void Close(MvxViewModel viewModel)
        {
            lock (_screens) { _screens.Remove(viewModel); }
        }

        private MvxViewModel Top
        {
            get { lock (_screens) { return _screens.LastOrDefault(); } }
        }

        // `Name` runs a command, `Name = value` sets a property, `List[i].Name = value` one of a list's items.
        public void Run()
        {
            Print();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                try
                {
                    Apply(line.Trim());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + (e.InnerException ?? e).Message);
                }
                Print();
            }
        }

        private void Apply(string line)
        {
            var viewModel = Top;
            if (line == "") { return; }
            var setting = Regex.Match(line, @"^(\w+)(?:\[(\d+)\]\.(\w+))?\s*=\s*(.*)$");
            if (!setting.Success)
            {
                var command = (IMvxAsyncCommand)viewModel.GetType().GetProperty(line).GetValue(viewModel);
                command.ExecuteAsync().Wait();
                return;
            }
            object target = viewModel;
            var property = viewModel.GetType().GetProperty(setting.Groups[1].Value);
            if (setting.Groups[2].Success)
            {
                target = ((IEnumerable)property.GetValue(viewModel)).Cast<object>().ElementAt(int.Parse(setting.Groups[2].Value));
                property = target.GetType().GetProperty(setting.Groups[3].Value);
            }
            property.SetValue(target, Convert.ChangeType(setting.Groups[4].Value, property.PropertyType));
        }

        private void Print()
        {
            var viewModel = Top;
            if (viewModel == null) { return; }
            Console.WriteLine("==== " + viewModel.GetType().Name);
            PrintProperties(viewModel, "  ", 0);
            var commands = viewModel.GetType().GetProperties().Where(p => typeof(IMvxAsyncCommand).IsAssignableFrom(p.PropertyType));
            Console.WriteLine("  Commands: " + string.Join(", ", commands.Select(p => p.Name)));
        }

        private static void PrintProperties(object item, string indent, int depth)
        {
            foreach (var property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || typeof(IMvxAsyncCommand).IsAssignableFrom(property.PropertyType)) { continue; }
                object value;
                try
                {
                    value = property.GetValue(item);
                }
                catch (Exception e)
                {
                    value = "(" + (e.InnerException ?? e).Message + ")";
                }
                if (value is IEnumerable list && !(value is string))
                {
                    Console.WriteLine(indent + property.Name + ":");
                    int index = 0;
                    foreach (var element in list)
                    {
                        if (element == null || element is string || element.GetType().IsPrimitive || depth > 1)
                        {
                            Console.WriteLine(indent + "  [" + index++ + "] " + element);
                            continue;
                        }
                        Console.WriteLine(indent + "  [" + index++ + "]");
                        PrintProperties(element, indent + "    ", depth + 1);
                    }
                }
                else
                {
                    Console.WriteLine(indent + property.Name + " = " + (value ?? "null"));
                }
            }
        }
    }
}
