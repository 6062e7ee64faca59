namespace Altarex.Valheim.LivingCompanion.Core;

// Перевод строки кампании по ключу: получает ключ, русский и английский текст и возвращает строку для показа.
public delegate string CampaignTextTranslate(string key, string ru, string en);
