namespace RemoteDesktop.Core.Auth;

/// <summary>Вызов аутентификации: случайный nonce, соль и число итераций вывода ключа.</summary>
public record AuthChallenge(byte[] Nonce, byte[] Salt, int Iterations);
