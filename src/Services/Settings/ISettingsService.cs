/*
 * Owns the current application settings and the file they are stored in. It can load, save, or
 * export a copy without secrets.
 */
using AsteriskCallerPopup.Models;

namespace AsteriskCallerPopup.Services.Settings;

public interface ISettingsService
{
    ApplicationSettings Current { get; }

    string SettingsFile { get; }

    Task LoadAsync();

    Task SaveAsync();

    Task ExportNonSecretAsync(string fileName);
}
