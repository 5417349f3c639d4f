/*
 * Wraps a compiled pixel shader, which is read once from an embedded resource and shared by every
 * instance, as a WPF ShaderEffect. Its twenty Point dependency properties each feed a fixed
 * constant register from 0 to 19, and Input feeds sampler register 0. The constructor attaches the
 * shared shader and pushes every property's current value. After that, WPF copies each change to
 * its register. SetBurst lets callers fill one of eight position and time-gain slots by index.
 * Static properties report whether the platform supports pixel shader 3.0 in hardware or software.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// Runs the prebuilt Energy Squares waveform/burst pixel shader.
/// </summary>
internal sealed class EnergySquaresShaderEffect : ShaderEffect
{
    /// <summary>
    /// Must match the embedded resource's namespace-qualified name exactly, or CreateShader throws
    /// FileNotFoundException when the first instance is built.
    /// </summary>
    private const string ShaderResourceName = "MelsaVel.Source.Windows.Workspace.Control.EnergySquaresShader.ps";
    /// <summary>
    /// Auto lets WPF render the shader in hardware when it can and fall back to software otherwise.
    /// </summary>
    private const ShaderRenderMode DesiredRenderMode = ShaderRenderMode.Auto;
    /// <summary>
    /// Defers loading until the first constructor runs. The default Lazy mode builds the shader
    /// once across threads and caches any exception, so a missing resource fails every later
    /// construction as well.
    /// </summary>
    private static readonly Lazy<PixelShader> EnergyShader = new(CreateShader);

    /// <summary>
    /// Sampler register 0. If it is left unset, WPF's default brush stands for the element the
    /// effect is applied to.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(EnergySquaresShaderEffect), 0);

    /// <summary>
    /// Constant register 0, defaulting to (1,1).
    /// </summary>
    public static readonly DependencyProperty ViewportProperty =
        DependencyProperty.Register(
            nameof(Viewport),
            typeof(Point),
            typeof(EnergySquaresShaderEffect),
            new UIPropertyMetadata(new Point(1, 1), PixelShaderConstantCallback(0)));

    /// <summary>
    /// Constant register 1, defaulting to (0,0).
    /// </summary>
    public static readonly DependencyProperty TimeFadeProperty =
        DependencyProperty.Register(
            nameof(TimeFade),
            typeof(Point),
            typeof(EnergySquaresShaderEffect),
            new UIPropertyMetadata(new Point(0, 0), PixelShaderConstantCallback(1)));

    /// <summary>
    /// Constant register 2, defaulting to (0, 4.25).
    /// </summary>
    public static readonly DependencyProperty SeedPitchProperty =
        DependencyProperty.Register(
            nameof(SeedPitch),
            typeof(Point),
            typeof(EnergySquaresShaderEffect),
            new UIPropertyMetadata(new Point(0, 4.25), PixelShaderConstantCallback(2)));

    /// <summary>
    /// Burst positions use registers 3 to 10, so slot n maps to register n+3, with default (0,0)
    /// from RegisterPoint.
    /// </summary>
    public static readonly DependencyProperty BurstPosition0Property =
        RegisterPoint(nameof(BurstPosition0), 3);
    public static readonly DependencyProperty BurstPosition1Property =
        RegisterPoint(nameof(BurstPosition1), 4);
    public static readonly DependencyProperty BurstPosition2Property =
        RegisterPoint(nameof(BurstPosition2), 5);
    public static readonly DependencyProperty BurstPosition3Property =
        RegisterPoint(nameof(BurstPosition3), 6);
    public static readonly DependencyProperty BurstPosition4Property =
        RegisterPoint(nameof(BurstPosition4), 7);
    public static readonly DependencyProperty BurstPosition5Property =
        RegisterPoint(nameof(BurstPosition5), 8);
    public static readonly DependencyProperty BurstPosition6Property =
        RegisterPoint(nameof(BurstPosition6), 9);
    public static readonly DependencyProperty BurstPosition7Property =
        RegisterPoint(nameof(BurstPosition7), 10);

    /// <summary>
    /// Time gains use registers 11 to 18, so slot n maps to register n+11 and pairs with
    /// BurstPosition n.
    /// </summary>
    public static readonly DependencyProperty BurstTimeGain0Property =
        RegisterPoint(nameof(BurstTimeGain0), 11);
    public static readonly DependencyProperty BurstTimeGain1Property =
        RegisterPoint(nameof(BurstTimeGain1), 12);
    public static readonly DependencyProperty BurstTimeGain2Property =
        RegisterPoint(nameof(BurstTimeGain2), 13);
    public static readonly DependencyProperty BurstTimeGain3Property =
        RegisterPoint(nameof(BurstTimeGain3), 14);
    public static readonly DependencyProperty BurstTimeGain4Property =
        RegisterPoint(nameof(BurstTimeGain4), 15);
    public static readonly DependencyProperty BurstTimeGain5Property =
        RegisterPoint(nameof(BurstTimeGain5), 16);
    public static readonly DependencyProperty BurstTimeGain6Property =
        RegisterPoint(nameof(BurstTimeGain6), 17);
    public static readonly DependencyProperty BurstTimeGain7Property =
        RegisterPoint(nameof(BurstTimeGain7), 18);

    /// <summary>
    /// Constant register 19, defaulting to (2,1). Registers 0 to 19 must each be used once and must
    /// match the compiled shader's layout.
    /// </summary>
    public static readonly DependencyProperty StyleProgressProperty =
        DependencyProperty.Register(
            nameof(StyleProgress),
            typeof(Point),
            typeof(EnergySquaresShaderEffect),
            new UIPropertyMetadata(new Point(2, 1), PixelShaderConstantCallback(19)));

    public static bool IsHardwareSupported =>
        RenderCapability.IsPixelShaderVersionSupported(3, 0);

    public static bool IsSoftwareSupported =>
        RenderCapability.IsPixelShaderVersionSupportedInSoftware(3, 0);

    /// <summary>
    /// True when either hardware or software rendering can run pixel shader 3.0.
    /// </summary>
    public static bool IsSupported => IsHardwareSupported || IsSoftwareSupported;

    public static string RenderMode => DesiredRenderMode.ToString();

    /// <summary>
    /// RenderCapability.Tier keeps the tier in its high 16 bits, so shifting right by 16 yields the
    /// tier number: 0x00020000 gives 2.
    /// </summary>
    public static string CapabilityDetails =>
        $"render_tier={RenderCapability.Tier >> 16} ps30_hw={IsHardwareSupported} " +
        $"ps30_sw={IsSoftwareSupported} shader_render_mode={RenderMode}";

    public EnergySquaresShaderEffect()
    {
        // The first construction triggers CreateShader through the Lazy, so a missing resource
        // surfaces here as an exception.
        PixelShader = EnergyShader.Value;

        // Property-changed callbacks do not fire for default values, so each register is pushed
        // explicitly here. Without these calls, the shader would see unset constants until each
        // property was first assigned.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(ViewportProperty);
        UpdateShaderValue(TimeFadeProperty);
        UpdateShaderValue(SeedPitchProperty);
        UpdateShaderValue(BurstPosition0Property);
        UpdateShaderValue(BurstPosition1Property);
        UpdateShaderValue(BurstPosition2Property);
        UpdateShaderValue(BurstPosition3Property);
        UpdateShaderValue(BurstPosition4Property);
        UpdateShaderValue(BurstPosition5Property);
        UpdateShaderValue(BurstPosition6Property);
        UpdateShaderValue(BurstPosition7Property);
        UpdateShaderValue(BurstTimeGain0Property);
        UpdateShaderValue(BurstTimeGain1Property);
        UpdateShaderValue(BurstTimeGain2Property);
        UpdateShaderValue(BurstTimeGain3Property);
        UpdateShaderValue(BurstTimeGain4Property);
        UpdateShaderValue(BurstTimeGain5Property);
        UpdateShaderValue(BurstTimeGain6Property);
        UpdateShaderValue(BurstTimeGain7Property);
        UpdateShaderValue(StyleProgressProperty);
    }

    public Brush? Input
    {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public Point Viewport
    {
        get => (Point)GetValue(ViewportProperty);
        set => SetValue(ViewportProperty, value);
    }

    public Point TimeFade
    {
        get => (Point)GetValue(TimeFadeProperty);
        set => SetValue(TimeFadeProperty, value);
    }

    public Point SeedPitch
    {
        get => (Point)GetValue(SeedPitchProperty);
        set => SetValue(SeedPitchProperty, value);
    }

    public Point BurstPosition0
    {
        get => (Point)GetValue(BurstPosition0Property);
        set => SetValue(BurstPosition0Property, value);
    }

    public Point BurstPosition1
    {
        get => (Point)GetValue(BurstPosition1Property);
        set => SetValue(BurstPosition1Property, value);
    }

    public Point BurstPosition2
    {
        get => (Point)GetValue(BurstPosition2Property);
        set => SetValue(BurstPosition2Property, value);
    }

    public Point BurstPosition3
    {
        get => (Point)GetValue(BurstPosition3Property);
        set => SetValue(BurstPosition3Property, value);
    }

    public Point BurstPosition4
    {
        get => (Point)GetValue(BurstPosition4Property);
        set => SetValue(BurstPosition4Property, value);
    }

    public Point BurstPosition5
    {
        get => (Point)GetValue(BurstPosition5Property);
        set => SetValue(BurstPosition5Property, value);
    }

    public Point BurstPosition6
    {
        get => (Point)GetValue(BurstPosition6Property);
        set => SetValue(BurstPosition6Property, value);
    }

    public Point BurstPosition7
    {
        get => (Point)GetValue(BurstPosition7Property);
        set => SetValue(BurstPosition7Property, value);
    }

    public Point BurstTimeGain0
    {
        get => (Point)GetValue(BurstTimeGain0Property);
        set => SetValue(BurstTimeGain0Property, value);
    }

    public Point BurstTimeGain1
    {
        get => (Point)GetValue(BurstTimeGain1Property);
        set => SetValue(BurstTimeGain1Property, value);
    }

    public Point BurstTimeGain2
    {
        get => (Point)GetValue(BurstTimeGain2Property);
        set => SetValue(BurstTimeGain2Property, value);
    }

    public Point BurstTimeGain3
    {
        get => (Point)GetValue(BurstTimeGain3Property);
        set => SetValue(BurstTimeGain3Property, value);
    }

    public Point BurstTimeGain4
    {
        get => (Point)GetValue(BurstTimeGain4Property);
        set => SetValue(BurstTimeGain4Property, value);
    }

    public Point BurstTimeGain5
    {
        get => (Point)GetValue(BurstTimeGain5Property);
        set => SetValue(BurstTimeGain5Property, value);
    }

    public Point BurstTimeGain6
    {
        get => (Point)GetValue(BurstTimeGain6Property);
        set => SetValue(BurstTimeGain6Property, value);
    }

    public Point BurstTimeGain7
    {
        get => (Point)GetValue(BurstTimeGain7Property);
        set => SetValue(BurstTimeGain7Property, value);
    }

    public Point StyleProgress
    {
        get => (Point)GetValue(StyleProgressProperty);
        set => SetValue(StyleProgressProperty, value);
    }

    /// <summary>
    /// Writes one burst slot's position and time gain together. For example, SetBurst(3, p, g)
    /// updates registers 6 and 14. An index outside 0 to 7 matches no case and changes nothing.
    /// </summary>
    public void SetBurst(int index, Point position, Point timeGain)
    {
        switch (index)
        {
            case 0: BurstPosition0 = position; BurstTimeGain0 = timeGain; break;
            case 1: BurstPosition1 = position; BurstTimeGain1 = timeGain; break;
            case 2: BurstPosition2 = position; BurstTimeGain2 = timeGain; break;
            case 3: BurstPosition3 = position; BurstTimeGain3 = timeGain; break;
            case 4: BurstPosition4 = position; BurstTimeGain4 = timeGain; break;
            case 5: BurstPosition5 = position; BurstTimeGain5 = timeGain; break;
            case 6: BurstPosition6 = position; BurstTimeGain6 = timeGain; break;
            case 7: BurstPosition7 = position; BurstTimeGain7 = timeGain; break;
        }
    }

    /// <summary>
    /// Shared registration for the sixteen burst properties: each gets a Point default of (0,0) and
    /// is tied to the given constant register.
    /// </summary>
    private static DependencyProperty RegisterPoint(string name, int registerIndex) =>
        DependencyProperty.Register(
            name,
            typeof(Point),
            typeof(EnergySquaresShaderEffect),
            new UIPropertyMetadata(new Point(0, 0), PixelShaderConstantCallback(registerIndex)));

    /// <summary>
    /// Builds the shader that EnergyShader hands out to every instance.
    /// </summary>
    private static PixelShader CreateShader()
    {
        var shader = new PixelShader();
        // The resource is looked up in the assembly holding this class. A null stream means no
        // resource has that name.
        using (var bytecode = Assembly.GetExecutingAssembly().GetManifestResourceStream(ShaderResourceName))
        {
            if (bytecode == null)
            {
                throw new FileNotFoundException(
                    "Energy Squares shader bytecode resource was not found.",
                    ShaderResourceName);
            }
            // The stream is disposed when the using block ends, right after this call.
            shader.SetStreamSource(bytecode);
        }
        // Must be set before Freeze, because a frozen PixelShader can no longer be modified.
        shader.ShaderRenderMode = DesiredRenderMode;
        // Freezing makes the shader read-only and usable across threads, so one cached instance
        // can serve all effects.
        if (shader.CanFreeze) shader.Freeze();
        return shader;
    }
}
