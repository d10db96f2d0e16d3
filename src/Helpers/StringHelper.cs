using System;

namespace Plugin.App.Helpers;

public static class StringHelper
{
    public static string FormatePath(string host, string path, string defaultScheme = "https")
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("HostName cannot be null or empty", nameof(host));

        if (!host.Contains("://"))
            host = defaultScheme + "://" + host;

        var baseUri = new Uri(host.EndsWith("/") ? host : host + "/");
        var fullUrl = new Uri(baseUri, path ?? string.Empty);

        return fullUrl.ToString();
    }


    /// <summary>
    /// Нормализует host: поддерживает как просто host, так и полные URL (https://example.com)
    /// </summary>
    public static bool TryNormalize(string input, out Uri uri, out string host)
    {
        uri = null;
        host = null;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        input = input.Trim();

        // Пытаемся распарсить как полный URL
        if (!input.Contains("://") || !Uri.TryCreate(input, UriKind.Absolute, out uri))
        {
            // Если нет схемы — пробуем добавить https://
            if (!input.Contains("://"))
            {
                if (!Uri.TryCreate("https://" + input, UriKind.Absolute, out uri))
                    return false;
            }
            else
            {
                // Input that has a scheme but fails absolute parsing is rejected, not retried.
                return false;
            }
        }

        // Проверяем валидность host
        if (string.IsNullOrEmpty(uri.Host))
            return false;

        host = uri.Host;
        return true;
    }
}
