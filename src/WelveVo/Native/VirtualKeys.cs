namespace WelveVo.Native;

/// <summary>Windows virtual-key codes the policy names.</summary>
public static class VirtualKeys
{
    public const int LButton = 0x01, RButton = 0x02, Cancel = 0x03, MButton = 0x04, XButton1 = 0x05, XButton2 = 0x06;
    public const int Tab = 0x09, Escape = 0x1B, Space = 0x20, End = 0x23, Home = 0x24, Delete = 0x2E;
    public const int A = 0x41, C = 0x43, F = 0x46, P = 0x50, S = 0x53, V = 0x56, W = 0x57, X = 0x58, Y = 0x59, Z = 0x5A;
    public const int LWin = 0x5B, RWin = 0x5C, Apps = 0x5D;
    public const int Add = 0x6B, Subtract = 0x6D;
    public const int F1 = 0x70, F4 = 0x73, F8 = 0x77, F11 = 0x7A, F24 = 0x87;
}
