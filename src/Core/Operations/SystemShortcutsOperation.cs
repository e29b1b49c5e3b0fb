using WelbeTix.Core.Helpers;

namespace WelbeTix.Core.Operations;

public class SystemShortcutsOperation : IOperation
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Name => "System Keyboard Shortcuts Lockdown";
    public string OperationType => "SystemShortcuts";

    public Dictionary<string, object> PreImage { get; set; } = new();
    public Dictionary<string, object> PostImage { get; set; } = new();

    public object? PreImageState => PreImage;
    public object? PostImageState => PostImage;

    public Dictionary<string, object> CaptureState()
    {
        var state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["HookInstalled"] = KeyboardHook.IsInstalled,
            ["HookEnabled"] = KeyboardHook.IsEnabled
        };

        PreImage = state;
        return state;
    }

    public bool Perform()
    {
        if (OperatingSystem.IsWindows())
        {
            KeyboardHook.Install();
            KeyboardHook.Resume();
        }

        PostImage = new Dictionary<string, object>
        {
            ["HookInstalled"] = true,
            ["HookEnabled"] = true
        };
        return true;
    }

    public bool Revert() => Revert(PreImage);

    public bool Revert(Dictionary<string, object> savedState)
    {
        if (OperatingSystem.IsWindows())
        {
            KeyboardHook.Pause();
        }
        return true;
    }
}
