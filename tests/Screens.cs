using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xunit;

// The tests share the process's current directory and HKCU.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellaVik.Tests
{
    // The host's part for the tests: a presenter keeping the open screens.
    public class Screens : IMvxViewPresenter
    {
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

        public static async Task Until(Func<bool> condition, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition(), "timed out");
        }
    }
}
