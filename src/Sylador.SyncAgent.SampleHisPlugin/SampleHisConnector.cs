/*
 * Keeps appointments in a SQLite table and lets the sync agent read recent changes, upsert
 * bookings, cancel them and check doctor slots. InitializeAsync must run first, because it sets
 * the connection string, table name and logger fields that every other method reads. It also
 * resolves a relative database path against the application base directory and creates the folder
 * and table. Each other method opens its own connection, runs one parameterized command against
 * the quoted table name and disposes it. Date values are stored as round-trip "O" text.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Sylador.SyncAgent.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sylador.SyncAgent.SampleHisPlugin;

public sealed class SampleHisConnector : IHisAppointmentConnector
{
    private string _connectionString = string.Empty;
    private string _tableName = "Appointments";
    private ILogger _logger = default!;

    /// <summary>
    /// Doubles any embedded double quote and wraps the result in double quotes, so a configured
    /// table name is read as one identifier, e.g. My"Table becomes "My""Table".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    
    public async Task InitializeAsync(IConfiguration configuration, ILogger logger, CancellationToken cancellationToken)
    {
        _logger = logger;
        _connectionString = configuration["ConnectionString"] ?? "Data Source=Data/sample-his.db";
        _tableName = configuration["AppointmentTable"] ?? "Appointments";

        // Removes the prefix case-insensitively and keeps the text before the first semicolon,
        // e.g. "Data Source=Data/sample-his.db;Cache=Shared" gives "Data/sample-his.db".
        var rawPath = _connectionString.Replace("Data Source=", "", StringComparison.OrdinalIgnoreCase)
                                        .Split(';')[0];
        if (!Path.IsPathRooted(rawPath))
        {
            // Takes the value after the first '=' of the first segment, or the whole string when
            // it has no '='.
            var dbPath = _connectionString.Contains('=')
                ? _connectionString.Split(';')[0].Split('=')[1]
                : _connectionString;
            if (!Path.IsPathRooted(dbPath))
            {
                var baseDir = AppContext.BaseDirectory;
                var combined = Path.Combine(baseDir, dbPath);
                // The rebuilt string holds only Data Source, so settings after the first semicolon
                // are not kept.
                _connectionString = $"Data Source={combined}";
            }
        }

        // Creates the folder first, because SQLite creates the database file but not missing
        // directories.
        var dir = Path.GetDirectoryName(_connectionString.Replace("Data Source=", "", StringComparison.OrdinalIgnoreCase).Split(';')[0]);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        // IF NOT EXISTS lets this run on every start. Every column is TEXT, so the dates are kept
        // as strings.
        cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS {QuoteIdentifier(_tableName)} (
    HisAppointmentId TEXT PRIMARY KEY,
    PatientName TEXT NOT NULL,
    Mobile TEXT NOT NULL,
    DoctorCode TEXT NOT NULL,
    AppointmentDateTime TEXT NOT NULL,
    Status TEXT NOT NULL,
    LastModifiedOn TEXT NOT NULL
);";
        await cmd.ExecuteNonQueryAsync(cancellationToken);

        _logger.LogInformation("Sample HIS connector initialized using {DataSource}, table {Table}", new SqliteConnectionStringBuilder(_connectionString).DataSource, _tableName);
    }

    public async Task<IReadOnlyList<HisAppointmentDto>> GetModifiedAppointmentsAsync(DateTime? lastSyncTime, CancellationToken cancellationToken)
    {
        var items = new List<HisAppointmentDto>();

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        // With no previous sync time, every row is returned.
        if (lastSyncTime is null)
        {
            cmd.CommandText = $@"SELECT HisAppointmentId, PatientName, Mobile, DoctorCode, AppointmentDateTime, Status, LastModifiedOn
FROM {QuoteIdentifier(_tableName)}
ORDER BY LastModifiedOn ASC";
        }
        else
        {
            // datetime() turns both sides into SQLite's second-precision text, so they compare as
            // times. A row changed in the same second as lastSync, e.g. 10:00:00.9 against
            // 10:00:00.5, is not returned.
            cmd.CommandText = $@"SELECT HisAppointmentId, PatientName, Mobile, DoctorCode, AppointmentDateTime, Status, LastModifiedOn
FROM {QuoteIdentifier(_tableName)}
WHERE datetime(LastModifiedOn) > datetime(@lastSync)
ORDER BY LastModifiedOn ASC";
            cmd.Parameters.AddWithValue("@lastSync", lastSyncTime.Value.ToString("O"));
        }

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // RoundtripKind keeps the stored "Z" suffix, so values written from UtcNow come back
            // with Kind Utc.
            items.Add(new HisAppointmentDto
            {
                HisAppointmentId = reader.GetString(0),
                PatientName = reader.GetString(1),
                Mobile = reader.GetString(2),
                DoctorCode = reader.GetString(3),
                AppointmentDateTime = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
                Status = reader.GetString(5),
                LastModifiedOn = DateTime.Parse(reader.GetString(6), null, DateTimeStyles.RoundtripKind)
            });
        }

        return items;
    }
    
    public async Task<HisCreateResult> CreateOrUpdateAppointmentAsync(SyladorAppointmentDto appointment, CancellationToken cancellationToken)
    {
        // The HIS id is derived from the Sylador id, e.g. 42 gives "HIS-42". A repeated call for
        // the same appointment therefore hits the same primary key and takes the ON CONFLICT
        // update path.
        var hisId = $"HIS-{appointment.SyladorAppointmentId}";

        // Any exception, including cancellation, is logged and returned as a failed result instead
        // of being thrown.
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $@"INSERT INTO {QuoteIdentifier(_tableName)}
    (HisAppointmentId, PatientName, Mobile, DoctorCode, AppointmentDateTime, Status, LastModifiedOn)
VALUES (@id, @name, @mobile, @doctor, @dt, @status, @modified)
ON CONFLICT(HisAppointmentId) DO UPDATE SET
    PatientName = excluded.PatientName,
    Mobile = excluded.Mobile,
    DoctorCode = excluded.DoctorCode,
    AppointmentDateTime = excluded.AppointmentDateTime,
    Status = excluded.Status,
    LastModifiedOn = excluded.LastModifiedOn";

            cmd.Parameters.AddWithValue("@id", hisId);
            cmd.Parameters.AddWithValue("@name", appointment.PatientName);
            cmd.Parameters.AddWithValue("@mobile", appointment.Mobile);
            cmd.Parameters.AddWithValue("@doctor", appointment.DoctorCode);
            cmd.Parameters.AddWithValue("@dt", appointment.AppointmentDateTime.ToString("O"));
            // A blank or whitespace status is stored as "Booked".
            cmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(appointment.Status) ? "Booked" : appointment.Status);
            // Stamping the current UTC time makes the change visible to the next
            // GetModifiedAppointmentsAsync poll.
            cmd.Parameters.AddWithValue("@modified", DateTime.UtcNow.ToString("O"));

            await cmd.ExecuteNonQueryAsync(cancellationToken);

            return new HisCreateResult
            {
                Success = true,
                HisAppointmentId = hisId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sample HIS create/update failed for Sylador appointment {Id}", appointment.SyladorAppointmentId);
            return new HisCreateResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    public async Task<bool> CancelAppointmentAsync(string hisAppointmentId, string? reason, CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        // The row is kept and only marked Cancelled. Bumping LastModifiedOn lets the cancellation
        // show up in the next change poll.
        cmd.CommandText = $@"UPDATE {QuoteIdentifier(_tableName)}
SET Status = 'Cancelled', LastModifiedOn = @modified
WHERE HisAppointmentId = @id";
        cmd.Parameters.AddWithValue("@id", hisAppointmentId);
        cmd.Parameters.AddWithValue("@modified", DateTime.UtcNow.ToString("O"));

        var rows = await cmd.ExecuteNonQueryAsync(cancellationToken);
        _logger.LogInformation("Sample HIS cancel {HisId}: {Reason}. Rows={Rows}", hisAppointmentId, reason, rows);

        // Returns false when no row has that id.
        return rows > 0;
    }
    
    public async Task<bool> IsSlotAvailableAsync(string doctorCode, DateTime appointmentDateTime, CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        await using var cmd = conn.CreateCommand();
        // Counts rows for the doctor whose stored text equals the "O" form of the requested time,
        // so a match needs the same DateTime Kind and precision that were used when storing. Rows
        // with either cancelled spelling do not occupy the slot.
        cmd.CommandText = $@"SELECT COUNT(1) FROM {QuoteIdentifier(_tableName)}
WHERE DoctorCode = @doctor
  AND AppointmentDateTime = @dt
  AND Status NOT IN ('Cancelled', 'Canceled')";
        cmd.Parameters.AddWithValue("@doctor", doctorCode);
        cmd.Parameters.AddWithValue("@dt", appointmentDateTime.ToString("O"));

        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));

        // The slot is free only when no active row matched.
        return count == 0;
    }
}
