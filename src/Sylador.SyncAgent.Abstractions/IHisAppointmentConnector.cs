using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sylador.SyncAgent.Abstractions;

/// <summary>
/// Интерфейс для HIS-коннекторов.
/// Каждый протокол/система HIS реализует этот интерфейс.
/// Коннектор инкапсулирует всю логику работы с протоколом (REST, HL7, WS, SQL и т.д.)
/// и предоставляет унифицированный набор операций.
/// </summary>
public interface IHisAppointmentConnector
{
    /// <summary>
    /// Инициализация коннектора.
    /// </summary>
    Task InitializeAsync(
        IConfiguration configuration,
        ILogger logger,
        CancellationToken cancellationToken);

    /// <summary>
    /// Получить записи из HIS, изменённые с указанного момента.
    /// </summary>
    Task<IReadOnlyList<HisAppointmentDto>> GetModifiedAppointmentsAsync(
        DateTime? lastSyncTime,
        CancellationToken cancellationToken);

    /// <summary>
    /// Создать или обновить запись в HIS. Возвращает результат с ID HIS-записи.
    /// </summary>
    Task<HisCreateResult> CreateOrUpdateAppointmentAsync(
        SyladorAppointmentDto appointment,
        CancellationToken cancellationToken);

    /// <summary>
    /// Отменить запись в HIS по ID HIS-записи.
    /// </summary>
    Task<bool> CancelAppointmentAsync(
        string hisAppointmentId,
        string reason,
        CancellationToken cancellationToken);

    /// <summary>
    /// Проверить доступность слота у врача по внешнему коду.
    /// </summary>
    Task<bool> IsSlotAvailableAsync(
        string doctorCode,
        DateTime appointmentDateTime,
        CancellationToken cancellationToken);
}

/// <summary>
/// Результат создания записи в HIS.
/// </summary>
public class HisCreateResult
{
    /// <summary>
    /// Defaults to false, so a result whose flag is never set reads as a failure rather than a
    /// success.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so callers can read it without a null check even
    /// when no HIS record ID was assigned.
    /// </summary>
    public string HisAppointmentId { get; set; } = string.Empty;
    /// <summary>
    /// Also starts empty rather than null, so it can be logged or forwarded directly.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}
