/*
 * Declares the handler signature, a sender plus an InstallEventArg, for installer notifications.
 */
namespace Telvovo.Installer
{
    public delegate void InstallEvent(object sender, InstallEventArg e);
}
