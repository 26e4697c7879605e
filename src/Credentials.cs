using Meziantou.Framework.Win32;

namespace ValkyrieRevival;

/// <summary>
/// The remembered login, one generic entry in Windows Credential Manager.
/// </summary>
internal static class Credentials {
    private const string Target = "ValkyrieRevival.Launcher";
    public static (string Username, string Password)? Load() =>
        CredentialManager.ReadCredential(Target) is { } saved ? (saved.UserName ?? "", saved.Password ?? "") : null;
    public static void Save(string username, string password) => CredentialManager.WriteCredential(Target, username, password, CredentialPersistence.LocalMachine);
    // Play forgets on every run without "Remember me", so nothing stored is no error.
    public static void Forget() => CredentialManager.TryDeleteCredential(Target);
}
