using System;
using System.Collections.Generic;
using System.IO;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace WellaVik.Tests
{
    // The host's part for the tests: a presenter keeping the open screens, and a HOME of its own (Mono's HKCU).
    public class Screens : IMvxViewPresenter
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "wellavik_home_" + Guid.NewGuid().ToString("N"));

        static Screens()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
        }

        public List<MvxViewModel> Open { get; } = new List<MvxViewModel>();
        public List<MvxViewModel> Shown { get; } = new List<MvxViewModel>();
        public IMvxNavigationService Navigation { get; }

        public Screens() => Navigation = new MvxNavigationService(this);

        public void Show(MvxViewModel viewModel)
        {
            Shown.Add(viewModel);
            Open.Add(viewModel);
        }

        public void Close(MvxViewModel viewModel) => Open.Remove(viewModel);
    }
}
