/*
 * Backs the loading screen. InitializeAsync asks the database manager whether a database update is
 * needed and publishes the answer through IsDbUpdateRequired. IsDarkThemed reads a feature toggle
 * on each access.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Loading
{
	public class LoadingViewModel : ViewModelBase
	{
		private readonly IDatabaseManager databaseManager;
		private readonly IFeatureConfigService featureConfigService;

		private bool isDbUpdateRequired;
		public bool IsDbUpdateRequired
		{
			get => isDbUpdateRequired;
			set => Set(ref isDbUpdateRequired, value);
		}

		/// <summary>
		/// Dark theme is the default; enabling LightPreLoginPages turns it off.
		/// </summary>
		public bool IsDarkThemed => !featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.LightPreLoginPages);

		public LoadingViewModel(IDatabaseManager databaseManager, IFeatureConfigService featureConfigService)
		{
			this.databaseManager = databaseManager;
			this.featureConfigService = featureConfigService;
		}

		public async Task InitializeAsync()
		{
			// Set raises PropertyChanged only if the result differs from the current value, which
			// starts as false.
			IsDbUpdateRequired = await databaseManager.CheckIfUpdateRequired();
		}
	}
}
