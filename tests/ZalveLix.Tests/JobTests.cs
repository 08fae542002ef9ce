/*
 * Integration tests that run the view models against the service hosted in the test process, and
 * the opt-out against the local SQLite file. The fixture sets ZALVELIX_SERVICE before anything
 * touches CloudPhoneClient.Http, whose static HttpClient reads the variable once. One test checks
 * that the monitor lists the phones of phones.json in order. Another checks that a posted brand
 * shows up in a later listing. The last checks that opting out twice leaves a single row.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZalveLix.Foundation;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Tests
{
    /// <summary>
    /// Starts the stand-in service where the program's client looks for it.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly WebApplication _Service;

        public ServiceFixture()
        {
            // The host reads this variable when it is built, and the client reads it on its first
            // use, so it must be set before either.
            Environment.SetEnvironmentVariable("ZALVELIX_SERVICE", "http://127.0.0.1:5091");
            _Service = CloudPhoneService.Build([]);
            // Blocks until the host is listening, so the first request does not race its startup.
            _Service.StartAsync().Wait();
        }

        public void Dispose() => _Service.StopAsync().Wait();
    }

    public class JobTests : IClassFixture<ServiceFixture>
    {
        public JobTests(ServiceFixture service)
        {
        }

        [Fact]
        public async Task MonitorLoadsThePhonesThatTheServiceLists()
        {
            var vm = new MultiWinMonitorViewModel();
            await vm.Load();

            using var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "phones.json")));
            var listed = data.RootElement.GetProperty("phones").EnumerateArray().Select(p => p.GetProperty("userCardId").GetString());
            // Compares order as well as the card ids.
            Assert.Equal(listed, vm.Items.Select(i => i.Phone.UserCardId));
            Assert.All(vm.Items, i => Assert.False(string.IsNullOrEmpty(i.Phone.Name)));
        }

        [Fact]
        public async Task PickedBrandIsSubmittedForTheCard()
        {
            var before = new MultiWinMonitorViewModel();
            await before.Load();
            // Needs at least two phones in phones.json.
            var phone = before.Items[1].Phone;

            var vm = new PhoneParameterViewModel { userCardId = phone.UserCardId };
            await vm.LoadBrands();
            // Needs a brand that differs from the phone's own, or First throws.
            var brand = vm.Brands.First(b => b != phone.Brand);

            // What PhoneParameterView.Grid_MouseLeftButtonDown does with the brand row it is given.
            vm.Brand = brand;
            // Ok sends only Parameter, so the brand goes into it as well as into Brand.
            vm.Parameter.brand = brand;
            vm.Parameter.executeType = 4;
            await vm.Ok();

            var after = new MultiWinMonitorViewModel();
            await after.Load();
            Assert.Equal(brand, after.Items.Single(i => i.Phone.UserCardId == phone.UserCardId).Phone.Brand);
            // Exactly one phone gained the brand: the one posted for.
            Assert.Equal(before.Items.Count(i => i.Phone.Brand == brand) + 1, after.Items.Count(i => i.Phone.Brand == brand));
        }

        [Fact]
        public void SyncOpOptOutIsStoredOnce()
        {
            // The tips table is in the same local.db under LocalApplicationData that the program
            // uses. Clearing it makes the first assertion start with no row.
            VSQLite.ExecuteNonQuery("delete from tips");
            Assert.False(MultiWinMonitorViewModel.SyncOpTipsOptedOut());

            // SyncOperaTipsView.Button_Click's statement, for two opt-outs.
            VSQLite.ExecuteNonQuery("replace into tips(id,sync_op) values('1','1')");
            // Both statements target primary key '1', so replace keeps a single row. SQLite's
            // count comes back as a long, hence 1L.
            VSQLite.ExecuteNonQuery("replace into tips(id,sync_op) values('1','1')");

            Assert.Equal(1L, VSQLite.ExecuteScalar("select count(*) from tips"));
            Assert.True(MultiWinMonitorViewModel.SyncOpTipsOptedOut());
        }
    }
}
