/*
 * Declares a screen contract that shows a given ScreenType together with an isUser flag, and lists
 * the screen kinds.
 */
using System;

namespace PrinoDor.Installer.UI
{
    internal interface IScreen
    {
        void Show(ScreenType screenType, bool isUser);
    }
    public enum ScreenType
    {
        UsePrevious,
        KeyType,
        Token,
        LicenseKey,
        Info,
        Products,
        Configure,
        Progress,
        Error,
        InstallOptions,
        UninstallOptions
    }
}
