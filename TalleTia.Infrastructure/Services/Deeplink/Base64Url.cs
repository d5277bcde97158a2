using System;

namespace TalleTia.Infrastructure.Services.Deeplink;

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        // 1. Заменяем символы URL-алфавита: дефисы/подчеркивания на плюсы/слэши
        var base64 = value.Replace('-', '+').Replace('_', '/');
        
        // 2. Считаем, сколько символов не хватает до длины, кратной 4
        int paddingNeeded = base64.Length % 4;

        if (paddingNeeded > 0)
        {
            // Заполняем именно недостающие символы
            base64 = base64.PadRight(base64.Length + (4 - paddingNeeded), '=');
        }

        return Convert.FromBase64String(base64);
    }
}
