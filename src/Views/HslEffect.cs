/*
 * Builds a WPF ShaderEffect whose pixel shader is compiled from the embedded HLSL when the first
 * instance is made, and is then shared by every later instance through a Lazy. Each colour control
 * is a Point4D dependency property. Its change callback copies it into one float4 shader register,
 * so the C# register numbers must stay equal to the register(cN) numbers in the HLSL. The
 * constructor pushes every property once. A new effect therefore starts with all-zero constants,
 * which switch curves and wheels off and leave the HSL bands unchanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace PeltaTix.Views;

/// <summary>
/// Preview shader for the colour page: curves, then the four colour wheels, then the eight HSL
/// bands, in the same order and with the same formulas as FFmpegHelper.GenerateLutFile uses for
/// export. The HLSL below is compiled once at run time by D3DCompile from d3dcompiler_47.dll (part
/// of Windows). Where that fails, or the card has no ps_3_0, PixelShader stays null and the
/// preview keeps its overlays only.
/// </summary>
public class HslEffect : ShaderEffect
{
    /// <summary>
    /// WPF supplies premultiplied colour, so main divides by alpha first and multiplies back at the
    /// end. Fully transparent pixels pass unchanged. Curves map 0..1 onto low..high: with low 0.1
    /// and high 0.9, 0.5 stays 0.5 and 0 becomes 0.1. At luma 0.5 the wheel masks are 0.25 shadow,
    /// 0.5 mid and 0.25 highlight. Hue runs in degrees between neighbouring anchors and wraps from
    /// 315 back to anchor 0 over 45 degrees, so at h = 45, d lies halfway between anchors 1 and 2.
    /// Saturation 0.4 with +50 becomes 0.7, and with -50 becomes 0.2.
    /// </summary>
    private const string ShaderSource = @"
sampler2D input : register(s0);
float4 hslHue0_3 : register(c0);
float4 hslHue4_7 : register(c1);
float4 hslSat0_3 : register(c2);
float4 hslSat4_7 : register(c3);
float4 hslBright0_3 : register(c4);
float4 hslBright4_7 : register(c5);
float4 wheelShadows : register(c6);
float4 wheelMid : register(c7);
float4 wheelTint : register(c8);
float4 wheelOffset : register(c9);
float4 wheelIntensity : register(c10);
float4 curvesParams : register(c11);
float4 curvesFlags : register(c12);

float HueToRgb(float p, float q, float t)
{
    if (t < 0) t += 1.0;
    if (t > 1) t -= 1.0;
    if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
    if (t < 0.5) return q;
    if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
    return p;
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 src = tex2D(input, uv);
    if (src.a <= 0) return src;
    float3 c = src.rgb / src.a;

    // 1. Curves: linear remap of luma (all channels) and of red alone.
    if (curvesFlags.x > 0.5)
    {
        if (curvesFlags.y > 0.5) c = curvesParams.x + c * (curvesParams.y - curvesParams.x);
        if (curvesFlags.z > 0.5) c.r = curvesParams.z + c.r * (curvesParams.w - curvesParams.z);
        c = saturate(c);
    }

    // 2. Colour wheels, weighted by shadow, midtone and highlight masks; offset acts everywhere.
    float luma = dot(c, float3(0.299, 0.587, 0.114));
    float shadowMask = saturate((1.0 - luma) * (1.0 - luma));
    float hiMask = saturate(luma * luma);
    float midMask = saturate(1.0 - shadowMask - hiMask);
    float3 shift = (wheelShadows.rgb + wheelShadows.a / 100.0) * shadowMask
                 + (wheelMid.rgb + wheelMid.a / 100.0) * midMask
                 + (wheelTint.rgb + wheelTint.a / 100.0) * hiMask
                 + (wheelOffset.rgb + wheelOffset.a / 100.0);
    c = saturate(c + shift * (wheelIntensity.x / 100.0));

    // 3. HSL bands with anchors at 0, 30, 60, 120, 180, 240, 275 and 315 degrees.
    float mx = max(c.r, max(c.g, c.b));
    float mn = min(c.r, min(c.g, c.b));
    float delta = mx - mn;
    float h = 0;
    float s = 0;
    float l = (mx + mn) / 2.0;
    if (delta > 0)
    {
        s = l < 0.5 ? delta / (mx + mn) : delta / (2.0 - mx - mn);
        if (c.r == mx) h = (c.g - c.b) / delta + (c.g < c.b ? 6.0 : 0.0);
        else if (c.g == mx) h = (c.b - c.r) / delta + 2.0;
        else h = (c.r - c.g) / delta + 4.0;
        h /= 6.0;
    }
    h *= 360.0;

    float3 a0 = float3(hslHue0_3.x, hslSat0_3.x, hslBright0_3.x);
    float3 a1 = float3(hslHue0_3.y, hslSat0_3.y, hslBright0_3.y);
    float3 a2 = float3(hslHue0_3.z, hslSat0_3.z, hslBright0_3.z);
    float3 a3 = float3(hslHue0_3.w, hslSat0_3.w, hslBright0_3.w);
    float3 a4 = float3(hslHue4_7.x, hslSat4_7.x, hslBright4_7.x);
    float3 a5 = float3(hslHue4_7.y, hslSat4_7.y, hslBright4_7.y);
    float3 a6 = float3(hslHue4_7.z, hslSat4_7.z, hslBright4_7.z);
    float3 a7 = float3(hslHue4_7.w, hslSat4_7.w, hslBright4_7.w);
    float3 d;
    if (h < 30) d = lerp(a0, a1, h / 30.0);
    else if (h < 60) d = lerp(a1, a2, (h - 30.0) / 30.0);
    else if (h < 120) d = lerp(a2, a3, (h - 60.0) / 60.0);
    else if (h < 180) d = lerp(a3, a4, (h - 120.0) / 60.0);
    else if (h < 240) d = lerp(a4, a5, (h - 180.0) / 60.0);
    else if (h < 275) d = lerp(a5, a6, (h - 240.0) / 35.0);
    else if (h < 315) d = lerp(a6, a7, (h - 275.0) / 40.0);
    else d = lerp(a7, a0, (h - 315.0) / 45.0);

    float hF = h + d.x;
    hF -= 360.0 * floor(hF / 360.0);
    float sF = saturate(d.y < 0 ? s * (1.0 + d.y / 100.0) : s + (1.0 - s) * (d.y / 100.0));
    float lF = saturate(d.z < 0 ? l * (1.0 + d.z / 100.0) : l + (1.0 - l) * (d.z / 100.0));

    float3 o = lF;
    if (sF > 0)
    {
        float hn = hF / 360.0;
        float q = lF < 0.5 ? lF * (1.0 + sF) : lF + sF - lF * sF;
        float p = 2.0 * lF - q;
        o = float3(HueToRgb(p, q, hn + 1.0 / 3.0), HueToRgb(p, q, hn), HueToRgb(p, q, hn - 1.0 / 3.0));
    }
    return float4(o * src.a, src.a);
}
";

    /// <summary>
    /// Sampler register 0 matches s0 in the HLSL. Each constant below passes its register index,
    /// which must equal the cN that declares the same value in the shader.
    /// </summary>
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(HslEffect), 0);
    public static readonly DependencyProperty HslHue0_3Property = RegisterConstant(nameof(HslHue0_3), 0);
    public static readonly DependencyProperty HslHue4_7Property = RegisterConstant(nameof(HslHue4_7), 1);
    public static readonly DependencyProperty HslSat0_3Property = RegisterConstant(nameof(HslSat0_3), 2);
    public static readonly DependencyProperty HslSat4_7Property = RegisterConstant(nameof(HslSat4_7), 3);
    public static readonly DependencyProperty HslBright0_3Property = RegisterConstant(nameof(HslBright0_3), 4);
    public static readonly DependencyProperty HslBright4_7Property = RegisterConstant(nameof(HslBright4_7), 5);
    public static readonly DependencyProperty WheelShadowsProperty = RegisterConstant(nameof(WheelShadows), 6);
    public static readonly DependencyProperty WheelMidProperty = RegisterConstant(nameof(WheelMid), 7);
    public static readonly DependencyProperty WheelTintProperty = RegisterConstant(nameof(WheelTint), 8);
    public static readonly DependencyProperty WheelOffsetProperty = RegisterConstant(nameof(WheelOffset), 9);
    public static readonly DependencyProperty WheelIntensityProperty = RegisterConstant(nameof(WheelIntensity), 10);
    public static readonly DependencyProperty CurvesParamsProperty = RegisterConstant(nameof(CurvesParams), 11);
    public static readonly DependencyProperty CurvesFlagsProperty = RegisterConstant(nameof(CurvesFlags), 12);

    /// <summary>
    /// Lazy runs CompileShader at most once per process in its default thread-safe mode. A null
    /// result is kept as well, so later instances never retry a failed compile.
    /// </summary>
    private static readonly Lazy<PixelShader?> _shader = new(CompileShader);

    /// <summary>False where the shader could not be compiled on this machine.</summary>
    public bool HasShader => PixelShader != null;

    public HslEffect()
    {
        // Every instance gets the same frozen PixelShader. When it is null, PixelShader stays
        // unset and HasShader reports false.
        var shader = _shader.Value;
        if (shader != null) PixelShader = shader;

        // Constant callbacks fire only when a value changes. These calls therefore send each
        // current value, all zeros by default, to its register at least once.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(HslHue0_3Property);
        UpdateShaderValue(HslHue4_7Property);
        UpdateShaderValue(HslSat0_3Property);
        UpdateShaderValue(HslSat4_7Property);
        UpdateShaderValue(HslBright0_3Property);
        UpdateShaderValue(HslBright4_7Property);
        UpdateShaderValue(WheelShadowsProperty);
        UpdateShaderValue(WheelMidProperty);
        UpdateShaderValue(WheelTintProperty);
        UpdateShaderValue(WheelOffsetProperty);
        UpdateShaderValue(WheelIntensityProperty);
        UpdateShaderValue(CurvesParamsProperty);
        UpdateShaderValue(CurvesFlagsProperty);
    }

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// For the HSL triples, x, y, z and w of the 0_3 properties belong to the anchors at 0, 30, 60
    /// and 120 degrees, and those of the 4_7 properties to 180, 240, 275 and 315. Hue values are
    /// degrees added to the pixel hue and wrapped into 0..360. Saturation and brightness are
    /// percentages: -100 pulls to zero and +100 pushes to one.
    /// </summary>
    public Point4D HslHue0_3 { get => (Point4D)GetValue(HslHue0_3Property); set => SetValue(HslHue0_3Property, value); }
    public Point4D HslHue4_7 { get => (Point4D)GetValue(HslHue4_7Property); set => SetValue(HslHue4_7Property, value); }
    public Point4D HslSat0_3 { get => (Point4D)GetValue(HslSat0_3Property); set => SetValue(HslSat0_3Property, value); }
    public Point4D HslSat4_7 { get => (Point4D)GetValue(HslSat4_7Property); set => SetValue(HslSat4_7Property, value); }
    public Point4D HslBright0_3 { get => (Point4D)GetValue(HslBright0_3Property); set => SetValue(HslBright0_3Property, value); }
    public Point4D HslBright4_7 { get => (Point4D)GetValue(HslBright4_7Property); set => SetValue(HslBright4_7Property, value); }
    /// <summary>
    /// Each wheel adds x, y and z to red, green and blue, plus w/100 to all three, scaled by its
    /// luma mask. The offset wheel has no mask.
    /// </summary>
    public Point4D WheelShadows { get => (Point4D)GetValue(WheelShadowsProperty); set => SetValue(WheelShadowsProperty, value); }
    public Point4D WheelMid { get => (Point4D)GetValue(WheelMidProperty); set => SetValue(WheelMidProperty, value); }
    public Point4D WheelTint { get => (Point4D)GetValue(WheelTintProperty); set => SetValue(WheelTintProperty, value); }
    public Point4D WheelOffset { get => (Point4D)GetValue(WheelOffsetProperty); set => SetValue(WheelOffsetProperty, value); }
    /// <summary>
    /// Only x is read, as a percent: 100 applies the summed wheel shift in full and 0 turns the
    /// wheels off.
    /// </summary>
    public Point4D WheelIntensity { get => (Point4D)GetValue(WheelIntensityProperty); set => SetValue(WheelIntensityProperty, value); }
    /// <summary>
    /// x and y are the luma low and high; z and w are the red low and high. All are on a 0..1
    /// scale.
    /// </summary>
    public Point4D CurvesParams { get => (Point4D)GetValue(CurvesParamsProperty); set => SetValue(CurvesParamsProperty, value); }
    /// <summary>
    /// A component above 0.5 counts as on: x gates both remaps, y the luma one and z the red one.
    /// </summary>
    public Point4D CurvesFlags { get => (Point4D)GetValue(CurvesFlagsProperty); set => SetValue(CurvesFlagsProperty, value); }

    /// <summary>
    /// Registers a Point4D property with an all-zero default. Its PixelShaderConstantCallback
    /// copies each new value into the float register numbered register.
    /// </summary>
    private static DependencyProperty RegisterConstant(string name, int register) =>
        DependencyProperty.Register(name, typeof(Point4D), typeof(HslEffect),
            new UIPropertyMetadata(new Point4D(0, 0, 0, 0), PixelShaderConstantCallback(register)));

    private static PixelShader? CompileShader()
    {
        // Without ps_3_0 support, the compile is skipped and the effect runs without a shader.
        if (!RenderCapability.IsPixelShaderVersionSupported(3, 0)) return null;

        ID3DBlob? code = null;
        ID3DBlob? errors = null;
        try
        {
            // D3DCompile takes the source as a byte buffer with an explicit length, so the
            // plain-ASCII HLSL is encoded here.
            byte[] src = Encoding.ASCII.GetBytes(ShaderSource);
            int hr = D3DCompile(src, (IntPtr)src.Length, "HslEffect", IntPtr.Zero, IntPtr.Zero,
                "main", "ps_3_0", D3DCOMPILE_OPTIMIZATION_LEVEL3, 0, out code, out errors);
            // A negative HRESULT means failure. In that case the error blob holds the compiler's
            // text, which goes only to debug output.
            if (hr < 0 || code == null)
            {
                if (errors != null)
                    System.Diagnostics.Debug.WriteLine("HslEffect: " + Marshal.PtrToStringAnsi(errors.GetBufferPointer()));
                return null;
            }

            // The bytecode is copied into managed memory because both blobs are released in
            // finally before the shader reads the stream.
            var bytecode = new byte[(int)code.GetBufferSize()];
            Marshal.Copy(code.GetBufferPointer(), bytecode, 0, bytecode.Length);

            var shader = new PixelShader();
            shader.SetStreamSource(new MemoryStream(bytecode));
            // Freezing lets the one shader object be shared by every instance, even across
            // threads.
            if (shader.CanFreeze) shader.Freeze();
            return shader;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            // A missing d3dcompiler_47.dll, a missing export or a COM failure leaves the effect
            // without a shader instead of throwing out of the constructor.
            return null;
        }
        finally
        {
            // These releases run on every path, including failures, so neither blob keeps its
            // native memory.
            if (code != null) Marshal.ReleaseComObject(code);
            if (errors != null) Marshal.ReleaseComObject(errors);
        }
    }

    /// <summary>
    /// Flag value for the highest optimization level, passed as flags1.
    /// </summary>
    private const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1 << 15;

    [DllImport("d3dcompiler_47.dll", ExactSpelling = true)]
    private static extern int D3DCompile(
        byte[] srcData, IntPtr srcDataSize,
        [MarshalAs(UnmanagedType.LPStr)] string sourceName,
        IntPtr defines, IntPtr include,
        [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
        [MarshalAs(UnmanagedType.LPStr)] string target,
        uint flags1, uint flags2,
        out ID3DBlob code, out ID3DBlob errorMsgs);

    /// <summary>
    /// Only the two methods in use are declared. Their order must match the first slots after
    /// IUnknown in the native interface, because COM calls go by slot position.
    /// </summary>
    [ComImport, Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ID3DBlob
    {
        [PreserveSig] IntPtr GetBufferPointer();
        [PreserveSig] IntPtr GetBufferSize();
    }
}
