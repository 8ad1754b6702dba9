// Stand-in for MvvmCross's MvxApplication (MvvmCross is not served by NuGet): records the start view model
// for the host that runs the app.
using System;
using MvvmCross.Base;

namespace MvvmCross.ViewModels
{
    public class MvxApplication
    {
        public MvxAppStart AppStart { get; private set; }

        public virtual void Initialize()
        {
        }

        protected void RegisterAppStart<TViewModel>() where TViewModel : MvxViewModel
        {
            AppStart = new MvxAppStart(typeof(TViewModel));
        }
    }
}

namespace MvvmCross.Base
{
    // Stand-in for MvvmCross's app start: the view model type the host navigates to first.
    public class MvxAppStart
    {
        public Type ViewModelType { get; }

        public MvxAppStart(Type viewModelType) => ViewModelType = viewModelType;
    }
}
