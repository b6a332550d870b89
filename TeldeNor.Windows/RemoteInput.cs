using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using TeldeNor.Core;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace TeldeNor.Windows;

// The viewer's pointer and keys played on this desktop through SendInput; what is held is let go on Release.
internal sealed class RemoteInput : ISessionInput
{
    private const uint MouseKind = 0, KeyboardKind = 1;
    private const uint Move = 0x0001, Wheel = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const uint KeyUp = 0x0002, Unicode = 0x0004;
    private readonly HashSet<byte> keys = [], buttons = [];
    private Rectangle display = Screen.PrimaryScreen!.Bounds, layout = SystemInformation.VirtualScreen;

    internal void SelectDisplay(Rectangle target, Rectangle layout)
    {
        display = target;
        this.layout = layout;
    }

    public void Apply(Packet packet)
    {
        byte[] data = packet.Data;
        switch (packet.Type)
        {
            case Message.MouseMove when data.Length == 4:
                double x = display.Left + BinaryPrimitives.ReadUInt16BigEndian(data) / 65535.0 * (display.Width - 1);
                double y = display.Top + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2)) / 65535.0 * (display.Height - 1);
                Mouse(Move | Absolute | VirtualDesk, 0,
                    (int)Math.Round((x - layout.Left) * 65535 / Math.Max(1, layout.Width - 1)),
                    (int)Math.Round((y - layout.Top) * 65535 / Math.Max(1, layout.Height - 1)));
                break;
            case Message.MouseButton when data is [>= 1 and <= 3, <= 1]:
                if (data[1] == 1) buttons.Add(data[0]); else buttons.Remove(data[0]);
                Button(data[0], data[1] == 1);
                break;
            case Message.MouseWheel when data.Length == 2:
                Mouse(Wheel, BinaryPrimitives.ReadInt16BigEndian(data), 0, 0);
                break;
            case Message.Key when data is [_, <= 1]:
                if (data[1] == 1) keys.Add(data[0]); else keys.Remove(data[0]);
                Keyboard(data[0], 0, data[1] == 0 ? KeyUp : 0);
                break;
            case Message.Text:
                foreach (char character in Encoding.UTF8.GetString(data))
                {
                    Keyboard(0, character, Unicode);
                    Keyboard(0, character, Unicode | KeyUp);
                }
                break;
            case Message.Release:
                ReleaseAll();
                break;
        }
    }

    public void Dispose() => ReleaseAll();

    private void ReleaseAll()
    {
        foreach (byte key in keys) Keyboard(key, 0, KeyUp);
        foreach (byte button in buttons) Button(button, false);
        keys.Clear();
        buttons.Clear();
    }

    // 1 left, 2 right, 3 middle: down flags 0x02, 0x08, 0x20; up is the next bit.
    private static void Button(byte button, bool down) =>
        Mouse((uint)(button switch { 1 => 0x02, 2 => 0x08, _ => 0x20 } << (down ? 0 : 1)), 0, 0, 0);

    private static void Mouse(uint flags, int data, int x, int y) =>
        Send(new Input { Kind = MouseKind, Data = new() { Mouse = new() { X = x, Y = y, Data = data, Flags = flags } } });

    private static void Keyboard(ushort key, ushort scan, uint flags) =>
        Send(new Input { Kind = KeyboardKind, Data = new() { Keyboard = new() { Key = key, Scan = scan, Flags = flags } } });

    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Kind; public InputData Data; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public IntPtr Extra; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
