/*
 * Checks the activation view model of an unlicensed install: after the suggested keys and the
 * store licence are reloaded it reports the free edition, and each rejected key leaves it
 * unlicensed without calling the change callback.
 */
using SensorPulse.Helpers;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.MainWindow
{
    public class ActivationTests
    {
        [Fact]
        public void Activation_ShowsTheFreeEdition_AndAcceptsNoKey()
        {
            var changed = false;
            // The callback only sets changed, so the last assertion shows that neither rejected
            // key reported a licence change.
            var vm = new ActivationViewModel(() => changed = true);
            vm.ReloadSuggestedLicenseKeys();
            vm.RefreshStoreLicenseAsync().Wait();

            Assert.False(vm.IsLicensed);
            Assert.False(vm.HasSuggestedLicenseKeys);
            Assert.True(vm.ShowLicenseKeyTextBox);
            Assert.Equal(Loc.Get("License.Status.Free"), vm.LicenseStatusText);

            vm.LicenseKey = "spul-ab12-cd34-ef56-gh78";
            vm.ActivateCommand.Execute(null);
            Assert.Equal(Loc.Get("License.Error.InvalidKey"), vm.StatusMessage);

            vm.LicenseKey = "SPUL-1234";
            vm.ActivateCommand.Execute(null);
            Assert.Equal(Loc.Get("License.Error.InvalidFormat"), vm.StatusMessage);

            Assert.False(vm.IsLicensed);
            Assert.False(changed);
        }
    }
}
