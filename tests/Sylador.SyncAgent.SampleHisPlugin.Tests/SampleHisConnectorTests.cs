using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Sylador.SyncAgent.Abstractions;

namespace Sylador.SyncAgent.SampleHisPlugin.Tests;

/// <summary>
/// Проверки SampleHisConnector так, как его вызывает хост: инициализация, затем операции.
/// </summary>
public sealed class SampleHisConnectorTests : IAsyncLifetime
{
    private static readonly DateTime Slot = new(2026, 12, 11, 10, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly IHisAppointmentConnector _connector = new SampleHisConnector();

    private string DbPath => Path.Combine(_dir, "Data", "his.db");

    public Task InitializeAsync() => InitializeConnectorAsync(_connector, $"Data Source={DbPath}");

    public Task DisposeAsync()
    {
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }

    private static Task InitializeConnectorAsync(IHisAppointmentConnector connector, string connectionString)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionString"] = connectionString,
                ["AppointmentTable"] = "Visits"
            })
            .Build();
        return connector.InitializeAsync(configuration, NullLogger.Instance, CancellationToken.None);
    }

    private Task<HisCreateResult> BookAsync(string id, string doctorCode = "D1", string status = "", string mobile = "+15550100") =>
        _connector.CreateOrUpdateAppointmentAsync(new SyladorAppointmentDto
        {
            SyladorAppointmentId = id,
            PatientName = "Ann Lee",
            Mobile = mobile,
            DoctorCode = doctorCode,
            AppointmentDateTime = Slot,
            Status = status
        }, CancellationToken.None);

    private Task<IReadOnlyList<HisAppointmentDto>> ModifiedAsync(DateTime? since = null) =>
        _connector.GetModifiedAppointmentsAsync(since, CancellationToken.None);

    [Fact]
    public async Task Initialize_CreatesFolderDatabaseAndNamedTable()
    {
        await using var conn = new SqliteConnection($"Data Source={DbPath};Mode=ReadOnly");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = 'Visits'";

        Assert.Equal(1L, await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Initialize_RelativePath_IsTakenFromApplicationFolder()
    {
        var folder = Guid.NewGuid().ToString("N");
        try
        {
            await InitializeConnectorAsync(new SampleHisConnector(), $"Data Source={folder}/his.db");

            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, folder, "his.db")));
        }
        finally
        {
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, folder), true);
        }
    }

    [Fact]
    public async Task CreateOrUpdate_StoresBlankStatusAsBooked_AndUpdatesTheSameId()
    {
        var created = await BookAsync("42");
        Assert.True(created.Success);
        Assert.Equal("HIS-42", created.HisAppointmentId);
        Assert.Equal("Booked", Assert.Single(await ModifiedAsync()).Status);

        await BookAsync("42", status: "Confirmed");

        Assert.Equal("Confirmed", Assert.Single(await ModifiedAsync()).Status);
    }

    [Fact]
    public async Task CreateOrUpdate_FailedInsert_ReturnsErrorInsteadOfThrowing()
    {
        var result = await BookAsync("42", mobile: null!);

        Assert.False(result.Success);
        Assert.NotEmpty(result.ErrorMessage);
        Assert.Empty(await ModifiedAsync());
    }

    [Fact]
    public async Task GetModified_ReturnsRowsInChangeOrderWithEveryField_AndNoneAfterTheLastChange()
    {
        await BookAsync("2", "D2");
        await BookAsync("1");
        await BookAsync("2", "D2");

        var all = await ModifiedAsync();
        Assert.Equal(["HIS-1", "HIS-2"], all.Select(a => a.HisAppointmentId));
        var first = all[0];
        Assert.Equal(("Ann Lee", "+15550100", "D1", Slot, "Booked"),
            (first.PatientName, first.Mobile, first.DoctorCode, first.AppointmentDateTime, first.Status));
        Assert.Equal(DateTimeKind.Utc, first.LastModifiedOn.Kind);
        Assert.Equal(2, (await ModifiedAsync(DateTime.UtcNow.AddMinutes(-1))).Count);
        Assert.Empty(await ModifiedAsync(DateTime.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task Cancel_MarksKnownIdCancelled_AndReturnsFalseForUnknownId()
    {
        await BookAsync("42");

        Assert.True(await _connector.CancelAppointmentAsync("HIS-42", "patient asked", CancellationToken.None));
        Assert.Equal("Cancelled", Assert.Single(await ModifiedAsync()).Status);
        Assert.False(await _connector.CancelAppointmentAsync("HIS-404", "patient asked", CancellationToken.None));
    }

    [Fact]
    public async Task IsSlotAvailable_TakenWhileBooked_FreeForOtherDoctorOrTime_FreeAfterCancel()
    {
        await BookAsync("42");

        Assert.False(await _connector.IsSlotAvailableAsync("D1", Slot, CancellationToken.None));
        Assert.True(await _connector.IsSlotAvailableAsync("D2", Slot, CancellationToken.None));
        Assert.True(await _connector.IsSlotAvailableAsync("D1", Slot.AddHours(1), CancellationToken.None));

        await _connector.CancelAppointmentAsync("HIS-42", "patient asked", CancellationToken.None);

        Assert.True(await _connector.IsSlotAvailableAsync("D1", Slot, CancellationToken.None));
    }
}
