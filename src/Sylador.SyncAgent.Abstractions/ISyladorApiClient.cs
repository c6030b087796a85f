namespace Sylador.SyncAgent.Abstractions;

/// <summary>
/// Интерфейс клиента для работы с API портала.
/// Отвечает за обращения к порталу: получение новых записей на сайте,
/// отправка записей из HIS, подтверждение привязок и т.д.
/// </summary>
public interface ISyladorApiClient
{
    /// <summary>
    /// Получить с портала записи, ещё не подтверждённые HIS.
    /// </summary>
    Task<IReadOnlyList<SyladorAppointmentDto>> GetPendingAppointmentsAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// Отправить на портал записи, найденные в HIS.
    /// </summary>
    Task UploadHisAppointmentsAsync(
        IReadOnlyList<HisAppointmentDto> appointments,
        CancellationToken cancellationToken);

    /// <summary>
    /// Сообщить порталу, что запись Sylador успешно загружена в HIS.
    /// </summary>
    Task ConfirmAppointmentAsync(
        string syladorAppointmentId,
        string hisAppointmentId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Сообщить порталу, что запись не удалось загрузить в HIS.
    /// </summary>
    Task RejectAppointmentAsync(
        string syladorAppointmentId,
        string reason,
        CancellationToken cancellationToken);

    /// <summary>
    /// Отправить на портал heartbeat.
    /// </summary>
    Task HeartbeatAsync(
        CancellationToken cancellationToken);
}
