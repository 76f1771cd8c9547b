// Stands in for the game's ZRpc: remote calls over one connection (socket), registered and invoked by name.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Invoke sends a package that starts with the method's name hash and is followed by the
/// parameters. Update drains the socket, and HandlePackage rebuilds the arguments from the type
/// list registered for that hash, with this ZRpc first. Hash 0 is kept for pings. Serialize and
/// Deserialize must agree on order and type. A value of a type outside the list is held in a static
/// table under a ticket and is removed when it is read, so it can be read back only once, and only
/// in this process.
/// </summary>
public class ZRpc
{
    public static float m_timeout = 30f;
    private static readonly Dictionary<int, object> s_objects = new Dictionary<int, object>();
    private static int s_nextTicket = 1;

    public ISocket m_socket;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public Dictionary<int, Type[]> m_types = new Dictionary<int, Type[]>();
    // Seconds since the other side was last heard from.
    public float m_timeSinceLastData;
    public float m_pingTimer;
    public float m_pingInterval = 1f;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public float GetTimeSinceLastPing()
    {
        return m_timeSinceLastData;
    }

    public ISocket GetSocket()
    {
        return m_socket;
    }

    public bool IsConnected()
    {
        return m_socket != null && m_socket.IsConnected();
    }

    public static void SetLongTimeout(bool enable)
    {
        m_timeout = enable ? 90f : 30f;
    }

    public void Register(string name, Action<ZRpc> f) { Add(name, f, new Type[0]); }
    public void Register<T>(string name, Action<ZRpc, T> f) { Add(name, f, new[] { typeof(T) }); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { Add(name, f, new[] { typeof(T), typeof(U) }); }
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V) }); }

    private void Add(string name, Delegate f, Type[] types)
    {
        int hash = name.GetStableHashCode();
        m_functions[hash] = f;
        m_types[hash] = types;
    }

    public void Unregister(string name)
    {
        int hash = name.GetStableHashCode();
        m_functions.Remove(hash);
        m_types.Remove(hash);
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    // Reads what the socket received and calls the registered handlers; ZNet calls it every frame.
    public void Update(float dt)
    {
        m_timeSinceLastData += dt;
        while (m_socket != null && m_socket.GotNewData())
        {
            ZPackage pkg = m_socket.Recv();
            if (pkg == null) continue;
            m_timeSinceLastData = 0f;
            HandlePackage(pkg);
        }
        UpdatePing(dt);
    }

    // Pings the other side every second; a side silent past the time limit is closed, and ZNet drops its peer.
    public void UpdatePing(float dt)
    {
        m_pingTimer += dt;
        if (m_pingTimer > m_pingInterval)
        {
            m_pingTimer = 0f;
            SendPing(true);
        }
        if (m_timeSinceLastData > m_timeout && m_socket != null) m_socket.Close();
    }

    private void SendPing(bool ping)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(ping);
        m_socket.Send(pkg);
    }

    // Method hash 0 is a ping (answered) or its answer.
    public void HandlePackage(ZPackage pkg)
    {
        int hash = pkg.ReadInt();
        if (hash == 0)
        {
            if (pkg.ReadBool()) SendPing(false);
            return;
        }
        Delegate f;
        Type[] types;
        if (!m_functions.TryGetValue(hash, out f) || !m_types.TryGetValue(hash, out types)) return;
        object[] args = new object[types.Length + 1];
        args[0] = this;
        Deserialize(types, pkg, args, 1);
        Call(f, args);
    }

    // Calls a registered handler; an exception it throws comes out as itself.
    public static void Call(Delegate f, object[] args)
    {
        try
        {
            f.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object p in parameters)
        {
            if (p is int) pkg.Write((int)p);
            else if (p is uint) pkg.Write((uint)p);
            else if (p is long) pkg.Write((long)p);
            else if (p is float) pkg.Write((float)p);
            else if (p is double) pkg.Write((double)p);
            else if (p is bool) pkg.Write((bool)p);
            else if (p is string) pkg.Write((string)p);
            else if (p is byte[]) pkg.Write((byte[])p);
            else if (p is ZPackage) pkg.Write((ZPackage)p);
            else if (p is ZDOID) pkg.Write((ZDOID)p);
            else if (p is Vector3) pkg.Write((Vector3)p);
            else if (p is Quaternion) pkg.Write((Quaternion)p);
            else if (p is Enum) pkg.Write(Convert.ToInt32(p));
            else if (p == null) pkg.Write("");
            else
            {
                // Other objects (HitData, ...) do not leave the process: the package carries a ticket for them.
                int ticket = s_nextTicket++;
                s_objects[ticket] = p;
                pkg.Write(ticket);
            }
        }
    }

    public static void Deserialize(Type[] types, ZPackage pkg, object[] into, int start)
    {
        for (int i = 0; i < types.Length; i++)
        {
            Type t = types[i];
            object v;
            if (t == typeof(int)) v = pkg.ReadInt();
            else if (t == typeof(uint)) v = pkg.ReadUInt();
            else if (t == typeof(long)) v = pkg.ReadLong();
            else if (t == typeof(float)) v = pkg.ReadSingle();
            else if (t == typeof(double)) v = pkg.ReadDouble();
            else if (t == typeof(bool)) v = pkg.ReadBool();
            else if (t == typeof(string)) v = pkg.ReadString();
            else if (t == typeof(byte[])) v = pkg.ReadByteArray();
            else if (t == typeof(ZPackage)) v = pkg.ReadPackage();
            else if (t == typeof(ZDOID)) v = pkg.ReadZDOID();
            else if (t == typeof(Vector3)) v = pkg.ReadVector3();
            else if (t == typeof(Quaternion)) v = pkg.ReadQuaternion();
            else if (t.IsEnum) v = Enum.ToObject(t, pkg.ReadInt());
            else
            {
                int ticket = pkg.ReadInt();
                s_objects.TryGetValue(ticket, out v);
                s_objects.Remove(ticket);
            }
            into[start + i] = v;
        }
    }
}
