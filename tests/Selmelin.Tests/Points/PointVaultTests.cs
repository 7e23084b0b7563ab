using System.Net.Http.Json;
using System.Reflection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Points.ViewModels;
using Selmelin.WPF.Common.Models.Points;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Tests.Points;

/// <summary>The point vault against the stand-in server on 127.0.0.1:5080 (started by .ci/run).</summary>
public class PointVaultTests
{
    /// <summary>
    /// One client is shared by all tests, so grants add up on the server across runs.
    /// </summary>
    private static readonly PointsApiClient Api = new(StandInApi.Create());

    [Fact]
    public async Task Award_rolls_on_top_of_the_previous_total_and_the_main_vault_shows_today()
    {
        var grant = await Api.GrantAsync(new PointGrantRequest { StudentIds = [103], Points = 30, ReasonText = "vault test" });
        Assert.True(grant.Ok, grant.Msg);
        int total = (await Api.GetSummaryAsync(103))!.TotalPoints;

        var vm = new PointVaultViewModel(Api, null!, new Student(103), null!);
        // When given the amount just awarded, the vault animates from total - 30 up to the total.
        await vm.InitializeAsync(30);
        Assert.Equal(("Park Sora", 30, total - 30, true), (vm.StudentName, vm.EarnedPoints, vm.BaseTotalPoints, vm.Animate));

        // With no amount, the earned figure is today's points so far, which can be more than 30
        // when earlier runs granted points too.
        await vm.InitializeAsync();
        Assert.False(vm.Animate);
        Assert.True(vm.EarnedPoints >= 30);
        Assert.Equal(total - vm.EarnedPoints, vm.BaseTotalPoints);
    }

    [Theory]
    [InlineData(103, -5, 0, false)]  // a negative award counts as nothing earned
    [InlineData(999, 30, 30, true)]  // unknown student: no summary, the base stays at zero
    [InlineData(0, 30, 0, true)]     // no student signed in: nothing loads
    public async Task Odd_awards_never_show_a_negative_amount(int studentId, int coins, int earned, bool zeroBase)
    {
        int total = studentId == 103 ? (await Api.GetSummaryAsync(103))!.TotalPoints : 0;
        var vm = new PointVaultViewModel(Api, null!, new Student(studentId), null!);

        await vm.InitializeAsync(coins);

        Assert.Equal(earned, vm.EarnedPoints);
        Assert.Equal(zeroBase ? 0 : total, vm.BaseTotalPoints);
    }

    private sealed class Student(int id) : IStudentHost
    {
        /// <summary>
        /// Only the id and name are used, and the navigation calls do nothing.
        /// </summary>
        public int StudentId => id;
        public string StudentName => id == 103 ? "Park Sora" : "Guest";
        public Task GoDashboardAsync() => Task.CompletedTask;
        public Task LogoutAsync() => Task.CompletedTask;
    }

    /// <summary>IApiService over a plain HttpClient; only the raw calls the clients use are answered.</summary>
    public class StandInApi : DispatchProxy
    {
        private static readonly HttpClient Http = new() { BaseAddress = new Uri(AppHost.Central.StandIn) };

        public static IApiService Create() => Create<IApiService, StandInApi>();

        /// <summary>
        /// POST and PUT send args[1] as JSON, and any other IApiService member throws, so a client
        /// that needs more than these four calls fails loudly.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "GetRawAsync" => Http.GetAsync((string)args![0]!),
            "PostRawAsync" => Http.PostAsJsonAsync((string)args![0]!, args[1]),
            "PutRawAsync" => Http.PutAsJsonAsync((string)args![0]!, args[1]),
            "DeleteRawAsync" => Http.DeleteAsync((string)args![0]!),
            _ => throw new NotSupportedException(method.Name),
        };
    }
}
