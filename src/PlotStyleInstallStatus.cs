namespace Ralsalio.Plugin
{
    /// <summary>Статус бандла в локальной AutoCAD-папке Plotters\Plot Styles.</summary>
    public enum PlotStyleInstallStatus
    {
        Missing,        // файл отсутствует
        Installed,      // файл есть и SHA совпадает с PlotStyleInfo.ContentSha256
        Outdated,       // файл есть, но SHA устарел (новый бандл в апдейте)
        LocalDiffers,   // файл в локальной папке с другим SHA, чем у инсталлятора (юзер его обновил)
    }
}
