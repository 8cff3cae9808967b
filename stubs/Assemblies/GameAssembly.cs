// Stand-in for the game's unhollowed assembly and the native code behind it: its data tables, each filled by
// its own initialiser, which the game calls only at the native address recorded in the table's method info.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnhollowerBaseLib;

internal static unsafe class Native
{
    internal delegate void Code(IntPtr @this);

    static readonly List<Code> alive = new List<Code>();

    // A hooked code address -> where calls to it go instead.
    internal static readonly Dictionary<IntPtr, IntPtr> Detours = new Dictionary<IntPtr, IntPtr>();

    internal static IntPtr Address(Code code)
    {
        alive.Add(code);
        return Marshal.GetFunctionPointerForDelegate(code);
    }

    // Its first word holds the code's address, as Il2Cpp's method info does; the second keeps the address
    // that the game's compiled callers jump to.
    internal static IntPtr MethodInfo(Code code)
    {
        var info = (IntPtr*)Marshal.AllocHGlobal(2 * IntPtr.Size);
        info[0] = info[1] = Address(code);
        return (IntPtr)info;
    }

    internal static void Call(IntPtr methodInfo, IntPtr @this)
    {
        var address = ((IntPtr*)methodInfo)[1];
        ((delegate* unmanaged[Cdecl]<IntPtr, void>)(Detours.TryGetValue(address, out var detour) ? detour : address))(@this);
    }
}

public class ConfMgr
{
    public static readonly ConfBase[] confs = { new ConfHeroBase(), new ConfWeaponBase() };

    public static void Load()
    {
        foreach (var conf in confs)
            conf.Init();
    }
}

public class ConfBase : Il2CppObjectBase
{
    public ConfBase() { }
    public ConfBase(IntPtr pointer) : base(pointer) { }

    public string confName { get => Get<string>(); set => Set(value); }
    public List<ConfBaseItem> allConfBase { get => Get<List<ConfBaseItem>>(); set => Set(value); }

    public virtual void Init() { }

    // What a table's native initialiser does to the table at `this`.
    protected static void Fill(IntPtr @this, string name, params ConfBaseItem[] items)
    {
        var conf = new ConfBase(@this);
        conf.confName = name;
        conf.allConfBase = new List<ConfBaseItem>(items);
    }
}

public class ConfBaseItem : Il2CppObjectBase
{
    public ConfBaseItem() { }
    public ConfBaseItem(IntPtr pointer) : base(pointer) { }

    public int id { get => Get<int>(); set => Set(value); }
}

public class ConfHeroBase : ConfBase
{
    static readonly IntPtr NativeMethodInfoPtr_Init_Public_Virtual_Void_0 = Native.MethodInfo(@this => Fill(@this, "Hero",
        new ConfHeroItem(1, "Knight", 120, 1.5f),
        new ConfHeroItem(2, "Archer", 80, 2.25f)));

    public override void Init() => Native.Call(NativeMethodInfoPtr_Init_Public_Virtual_Void_0, Pointer);
}

public class ConfHeroItem : ConfBaseItem
{
    public ConfHeroItem(IntPtr pointer) : base(pointer) { }
    [CompilerGenerated] public ConfHeroItem() { }
    [CompilerGenerated] public ConfHeroItem(int id, string name, int hp, float speed)
    {
        this.id = id;
        this.name = name;
        this.hp = hp;
        this.speed = speed;
    }

    public string name { get => Get<string>(); set => Set(value); }
    public int hp { get => Get<int>(); set => Set(value); }
    public float speed { get => Get<float>(); set => Set(value); }
}

public class ConfWeaponBase : ConfBase
{
    static readonly IntPtr NativeMethodInfoPtr_Init_Public_Virtual_Void_0 = Native.MethodInfo(@this => Fill(@this, "Weapon",
        new ConfWeaponItem(10, 35, 4.5f, "Axe"),
        new ConfWeaponItem(11, 20, 1.25f, "Dagger"),
        new ConfWeaponItem(12, 28, 3f, "Spear")));

    public override void Init() => Native.Call(NativeMethodInfoPtr_Init_Public_Virtual_Void_0, Pointer);
}

public class ConfWeaponItem : ConfBaseItem
{
    public ConfWeaponItem(IntPtr pointer) : base(pointer) { }
    [CompilerGenerated] public ConfWeaponItem() { }
    [CompilerGenerated] public ConfWeaponItem(int id, int damage, float weight, string label)
    {
        this.id = id;
        this.damage = damage;
        this.weight = weight;
        this.label = label;
    }

    public int damage { get => Get<int>(); set => Set(value); }
    public float weight { get => Get<float>(); set => Set(value); }
    public string label { get => Get<string>(); set => Set(value); }
}
