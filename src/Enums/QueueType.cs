namespace Plugin.App.Enums;

/// <summary>
/// Запрос к сервису купонов, ожидающий повторной отправки
/// </summary>
public enum QueueType
{
    Create,
    Update,
    Refund
}
