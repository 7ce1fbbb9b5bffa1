namespace Hexa.Core;

public sealed class Cheat
{
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"toggle", "button" or "slider".</summary>
    public string Type { get; set; } = "";
    public double Default { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public bool CanSave { get; set; }
    /// <summary>Virtual-key codes; 16/17/18 are Shift/Ctrl/Alt.</summary>
    public int[] Hotkey { get; set; } = [];
    /// <summary>Dying Light only: "module+hexoffset,hexoffset,…".</summary>
    public string? Address { get; set; }

    public void Validate(double value)
    {
        var valid = double.IsFinite(value) && Type switch
        {
            "toggle" => value is 0 or 1,
            "button" => value == 1,
            "slider" => value >= Min && value <= Max,
            _ => false
        };
        if (!valid) throw new ArgumentException("Valor no válido para " + Name + ".");
    }
}
