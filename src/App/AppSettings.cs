/*
 * Plain mutable settings holder; only Lang gets a default, read from the string resources.
 */
namespace App;

internal sealed class AppSettings
{
    public double Scale;
    public string Theme;
    public bool Capturable;
    public bool LogUrls;
    public bool OpenWindow;
    public bool AtLogin;
    public bool TestStore;
    public UpdateChecker Updates;
    public string Lang = Resources.Strings.Br();
}
