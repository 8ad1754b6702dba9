/*
 * MvvmCross application setup that, after base initialization, registers MainViewModel as the
 * first view model shown.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using WellaVik.Core.ViewModels;

namespace WellaVik.Core
{
    public class App : MvxApplication
    {
        public override void Initialize()
        {
            base.Initialize();
            
            this.RegisterAppStart<MainViewModel>();
        }
    }
}
