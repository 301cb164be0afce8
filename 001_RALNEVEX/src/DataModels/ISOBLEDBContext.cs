/*
 * Declares a data context that exposes one store object per supported meter or monitor model, plus
 * stores for paired devices and settings. Every property is get-only, so callers reach data
 * through the method objects the implementing class supplies and cannot swap a store out.
 */
using RALNEVEX.DataModels.ModelMethods;

namespace RALNEVEX.DataModels
{
    /// <summary>
    /// The interface for use with dependancy injection to connect to the realized class in Xamarin.Droid
    /// </summary>
    public interface ISOBLEDBContext
    {
        OmronMethods OmronStore { get; }
        OneTouchMethods OneTouchStore { get; }
        IndieHealth51_1490Methods IndieHealth51_1490Store { get; }
        BLEPairedDeviceMethods BLEPairedDeviceStore { get; }
        IndieHealthTS42BMethods IndieHealthTS42BStore { get; }
        IndieHealth51_102Methods IndieHealth51_102Store { get; }
        ChoiceMMedMD300CI218Methods ChoiceMMedMD300CI218Store { get; }
        OhCareLiteIGM_1003FMethods OhCareLiteIGM_1003FStore { get; }
        ReliOnPremierBLUMethods ReliOnPremierBLUStore { get; }
        TrueMetrixAirMethods TrueMetrixAirStore { get; }
        ForaPremiumV10Methods ForaPremiumV10Store { get; }
        SettingsMethods SettingsStore { get; }
    }
}
