/*
 * Defines a fixed set of symptoms, each pairing a name, a display label key and a 16-bit mask,
 * exposed as static readonly instances.
 */
namespace Cytebex.Platform.IMD.Shared.Communication.ICM;

/// <summary>
/// Maps to RichElectrogram SymptomTypes.
/// </summary>
public class Symptom
{
    public const string DizzyName = "Dizzy";
    public const string FaintedName = "Fainted";
    public const string FastHeartBeatName = "Fast heart beat";
    public const string ShortOfBreathName = "Short of breath";
    public const string FlutteringName = "Fluttering";
    public const string OtherName = "Other";

    /// <summary>
    /// Each mask is a distinct single bit of a ushort, so several symptoms combine with OR: Dizzy
    /// plus Other gives 0x8000 | 0x0001 = 0x8001.
    /// </summary>
    public static readonly Symptom Dizzy = new Symptom(DizzyName, "label.symptom_dizzy", 0x8000);
    public static readonly Symptom Fainted = new Symptom(FaintedName, "label.symptom_fainted", 0x4000);
    public static readonly Symptom FastHeartBeat = new Symptom(FastHeartBeatName, "label.symptom_fast_heart_beat", 0x2000);
    public static readonly Symptom ShortOfBreath = new Symptom(ShortOfBreathName, "label.symptom_short_of_breath", 0x1000);
    public static readonly Symptom Fluttering = new Symptom(FlutteringName, "label.symptom_fluttering", 0x0800);
    public static readonly Symptom Other = new Symptom(OtherName, "label.symptom_other", 0x0001);

    public Symptom(string name, string displayName, ushort bitMask)
    {
        Name = name;
        DisplayName = displayName;
        BitMask = bitMask;
    }

    public string Name { get; }

    public string DisplayName { get; }

    public ushort BitMask { get; }

    /// <summary>
    /// Returns the plain Name, e.g. 'Fast heart beat', not the label key.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
