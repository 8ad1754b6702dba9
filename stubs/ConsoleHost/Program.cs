// Stand-in for the MvvmCross desktop platform (its WPF views are not rebuilt): creates the navigation service
// with a console presenter, creates App, initializes it and navigates to the view model it registered.
using System;
using MvvmCross.Navigation;
using WellaVik.Core;

namespace ConsoleHost
{
    public static class Program
    {
        public static void Main()
        {
            var presenter = new ConsolePresenter();
            var navigation = new MvxNavigationService(presenter);
            var app = new App();
            app.Initialize();
            navigation.Navigate(app.AppStart.ViewModelType).Wait();
            presenter.Run();
            Environment.Exit(0);
        }
    }
}
