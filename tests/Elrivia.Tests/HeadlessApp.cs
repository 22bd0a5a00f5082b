using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Elrivia.Tests.HeadlessApp))]

namespace Elrivia.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform, drawn with Skia so that its own fonts load.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<DradeLio.App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
