using System.Runtime.InteropServices;
using System.Text.Json;

namespace CalraVan;

/// <summary>
/// Objet hôte que la page appelle par window.ObrebexNative (voir PlayerWindow.InitScript).
/// WebView2 host objects must be public, COM-visible and dispatchable.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class Bridge
{
    private readonly string instance;
    private readonly Action restart;
    private readonly Action<string> config;
    private readonly Action unpaired;
    private readonly Action<string> kiosk;
    private readonly Action kioskWipe;
    private readonly Action kioskUnlock;

    public Bridge(string instance, Action restart, Action<string> config, Action unpaired,
        Action<string> kiosk, Action kioskWipe, Action kioskUnlock)
    {
        this.instance = instance;
        this.restart = restart;
        this.config = config;
        this.unpaired = unpaired;
        this.kiosk = kiosk;
        this.kioskWipe = kioskWipe;
        this.kioskUnlock = kioskUnlock;
    }

    public string DeviceInfo()
    {
        return JsonSerializer.Serialize(new
        {
            version = Device.Version,
            instance,
            machine = Environment.MachineName,
            os = RuntimeInformation.OSDescription
        });
    }

    public void Restart()
    {
        restart();
    }

    public void Config(string json)
    {
        config(json);
    }

    public void Kiosk(string json)
    {
        kiosk(json);
    }

    public void KioskWipe()
    {
        kioskWipe();
    }

    public void KioskUnlock()
    {
        kioskUnlock();
    }

    /// <summary>
    /// L'écran a été supprimé dans le back-office. Another instance is removed (true); "default"
    /// stays to be paired again (false).
    /// </summary>
    public bool Unpaired()
    {
        if (instance == "default")
        {
            return false;
        }

        unpaired();
        return true;
    }
}
