// Stand-in for MvvmCross's navigation service (MvvmCross is not served by NuGet): creates view models with the
// services their constructors ask for, prepares them, hands them to the host's presenter and initializes them.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross.ViewModels;

namespace MvvmCross
{
    // The host side: shows and closes the screens of the view models.
    public interface IMvxViewPresenter
    {
        void Show(MvxViewModel viewModel);
        void Close(MvxViewModel viewModel);
    }
}

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : MvxViewModel<TParameter>;
        Task<bool> Navigate(Type viewModelType);
        Task<bool> Close(MvxViewModel viewModel);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly IMvxViewPresenter _presenter;

        public MvxNavigationService(IMvxViewPresenter presenter) => _presenter = presenter;

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : MvxViewModel<TParameter>
        {
            var viewModel = (TViewModel)Create(typeof(TViewModel));
            viewModel.Prepare(param);
            return Show(viewModel);
        }

        public Task<bool> Navigate(Type viewModelType) => Show(Create(viewModelType));

        public Task<bool> Close(MvxViewModel viewModel)
        {
            _presenter.Close(viewModel);
            return Task.FromResult(true);
        }

        private async Task<bool> Show(MvxViewModel viewModel)
        {
            _presenter.Show(viewModel);
            await viewModel.Initialize();
            return true;
        }

        private MvxViewModel Create(Type viewModelType)
        {
            var constructor = viewModelType.GetConstructors().First();
            var args = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return (MvxViewModel)constructor.Invoke(args);
        }

        /// <summary>
        /// Only the navigation service itself and loggers are resolved here, and each logger is a
        /// NullLogger that discards its output. Any other constructor parameter throws, whereas
        /// MvvmCross resolves it from its IoC container.
        /// </summary>
        private object Resolve(Type serviceType)
        {
            if (serviceType == typeof(IMvxNavigationService)) { return this; }
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition().Name == "ILogger`1")
            {
                return Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(serviceType.GetGenericArguments()));
            }
            throw new InvalidOperationException("No service registered for " + serviceType.FullName);
        }
    }
}
