using System.Runtime.InteropServices;

namespace BrireLio.Service;

/// <summary>
/// The kill switch's block in the Windows Filtering Platform: persistent filters under a sublayer
/// of its own, so the block outlives the service process and a reboot until Disengage removes it.
/// Every object has a fixed key, so any process can find and delete them.
/// </summary>
public sealed class WfpController : IDisposable
{
    private static readonly Guid SubLayerKey = new("5f0c2a71-3d4e-4b8a-9c61-0e7d2b9a4c00");
    private static readonly Guid[] Layers =
    [
        new("c38d57d1-05a7-4c33-904f-7fbceee60e82"), // FWPM_LAYER_ALE_AUTH_CONNECT_V4
        new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"), // FWPM_LAYER_ALE_AUTH_CONNECT_V6
        new("e1cd9fe7-f4b5-4273-96c0-592e487b8650"), // FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4
        new("a3b42c97-9f04-4672-b87e-cee9c483257f")  // FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6
    ];
    private static readonly Guid ConditionFlags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    private static readonly Guid ConditionAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    private const uint Persistent = 1, ActionBlock = 0x1001, ActionPermit = 0x1002, FlagIsLoopback = 1;
    private const uint TypeUint8 = 1, TypeUint32 = 3, TypeByteBlob = 12, MatchEqual = 0, MatchFlagsAllSet = 6;
    private const int Block = 0, PermitLoopback = 1, PermitEngine = 2;

    private readonly object sync = new();
    private nint engine;

    public WfpController()
    {
        // A non-dynamic session: what it adds with the persistent flag stays after the handle closes.
        if (FwpmEngineOpen0(null, 10, 0, 0, out engine) != 0)
        {
            throw new InvalidOperationException("wfp_unavailable");
        }
    }

    /// <summary>True while every layer's block filter stands.</summary>
    public bool HasPersistentFilters
    {
        get
        {
            lock (sync)
            {
                for (var layer = 0; layer < Layers.Length; layer++)
                {
                    if (!FilterStands(FilterKey(layer, Block))) return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Blocks every connection on the four ALE layers except loopback and, when the file exists,
    /// the engine at enginePath. Objects that already stand are kept, so engaging again only fills gaps.
    /// </summary>
    public void Engage(string enginePath)
    {
        lock (sync)
        {
            Check(FwpmTransactionBegin0(engine, 0), "wfp_engage_failed");
            nint appId = 0;
            var strings = new List<nint>();
            var conditions = Marshal.AllocHGlobal(Marshal.SizeOf<FilterCondition>());
            try
            {
                var subLayer = new SubLayer
                {
                    Key = SubLayerKey,
                    Name = Text(strings, "BRIRELIO protection"),
                    Flags = Persistent,
                    Weight = ushort.MaxValue
                };
                if (FwpmSubLayerGetByKey0(engine, in SubLayerKey, out var existing) == 0) FwpmFreeMemory0(ref existing);
                else Check(FwpmSubLayerAdd0(engine, in subLayer, 0), "wfp_engage_failed");
                // Without the engine file there is no application ID; the block then spares only loopback.
                if (File.Exists(enginePath) && FwpmGetAppIdFromFileName0(enginePath, out appId) != 0) appId = 0;
                for (var layer = 0; layer < Layers.Length; layer++)
                {
                    Add(layer, Block, 0, default, strings, conditions);
                    Add(layer, PermitLoopback, 1, new FilterCondition
                    {
                        Field = ConditionFlags,
                        Match = MatchFlagsAllSet,
                        Value = new Value { Type = TypeUint32, Data = (nint)FlagIsLoopback }
                    }, strings, conditions);
                    if (appId != 0)
                    {
                        Add(layer, PermitEngine, 1, new FilterCondition
                        {
                            Field = ConditionAppId,
                            Match = MatchEqual,
                            Value = new Value { Type = TypeByteBlob, Data = appId }
                        }, strings, conditions);
                    }
                }
                Check(FwpmTransactionCommit0(engine), "wfp_engage_failed");
            }
            catch
            {
                FwpmTransactionAbort0(engine);
                throw;
            }
            finally
            {
                if (appId != 0) FwpmFreeMemory0(ref appId);
                Marshal.FreeHGlobal(conditions);
                strings.ForEach(Marshal.FreeHGlobal);
            }
        }
    }

    /// <summary>Removes every filter this controller can add, then its sublayer; absent ones are skipped.</summary>
    public void Disengage()
    {
        lock (sync)
        {
            Check(FwpmTransactionBegin0(engine, 0), "wfp_disengage_failed");
            try
            {
                for (var layer = 0; layer < Layers.Length; layer++)
                {
                    foreach (var kind in new[] { Block, PermitLoopback, PermitEngine })
                    {
                        var key = FilterKey(layer, kind);
                        if (FilterStands(key)) Check(FwpmFilterDeleteByKey0(engine, in key), "wfp_disengage_failed");
                    }
                }
                if (FwpmSubLayerGetByKey0(engine, in SubLayerKey, out var subLayer) == 0)
                {
                    FwpmFreeMemory0(ref subLayer);
                    Check(FwpmSubLayerDeleteByKey0(engine, in SubLayerKey), "wfp_disengage_failed");
                }
                Check(FwpmTransactionCommit0(engine), "wfp_disengage_failed");
            }
            catch
            {
                FwpmTransactionAbort0(engine);
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (engine == 0) return;
            FwpmEngineClose0(engine);
            engine = 0;
        }
    }

    private bool FilterStands(Guid key)
    {
        if (FwpmFilterGetByKey0(engine, in key, out var filter) != 0) return false;
        FwpmFreeMemory0(ref filter);
        return true;
    }

    private void Add(int layer, int kind, byte weight, FilterCondition condition, List<nint> strings, nint conditions)
    {
        var key = FilterKey(layer, kind);
        if (FilterStands(key)) return;
        var hasCondition = condition.Field != Guid.Empty;
        if (hasCondition) Marshal.StructureToPtr(condition, conditions, false);
        var filter = new Filter
        {
            Key = key,
            Name = Text(strings, kind == Block ? "BRIRELIO block" : "BRIRELIO permit"),
            Flags = Persistent,
            LayerKey = Layers[layer],
            SubLayerKey = SubLayerKey,
            Weight = new Value { Type = TypeUint8, Data = weight },
            ConditionCount = hasCondition ? 1u : 0u,
            Conditions = hasCondition ? conditions : 0,
            ActionType = kind == Block ? ActionBlock : ActionPermit
        };
        Check(FwpmFilterAdd0(engine, in filter, 0, out _), "wfp_engage_failed");
    }

    /// <summary>Filter keys follow the sublayer key: the last byte numbers layer and kind.</summary>
    private static Guid FilterKey(int layer, int kind)
    {
        var bytes = SubLayerKey.ToByteArray();
        bytes[15] = (byte)(1 + layer * 3 + kind);
        return new Guid(bytes);
    }

    private static nint Text(List<nint> strings, string value)
    {
        var pointer = Marshal.StringToHGlobalUni(value);
        strings.Add(pointer);
        return pointer;
    }

    private static void Check(uint result, string code)
    {
        if (result != 0) throw new InvalidOperationException(code);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Value
    {
        public uint Type;
        public nint Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FilterCondition
    {
        public Guid Field;
        public uint Match;
        public Value Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SubLayer
    {
        public Guid Key;
        public nint Name, Description;
        public uint Flags;
        public nint ProviderKey;
        public uint ProviderDataSize;
        public nint ProviderData;
        public ushort Weight;
    }

    /// <summary>FWPM_FILTER0; the action's GUID and the provider-context union are left empty.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Filter
    {
        public Guid Key;
        public nint Name, Description;
        public uint Flags;
        public nint ProviderKey;
        public uint ProviderDataSize;
        public nint ProviderData;
        public Guid LayerKey, SubLayerKey;
        public Value Weight;
        public uint ConditionCount;
        public nint Conditions;
        public uint ActionType;
        public Guid ActionFilterType;
        public ulong ProviderContext, ProviderContextHigh;
        public nint Reserved;
        public ulong FilterId;
        public Value EffectiveWeight;
    }

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string? serverName, uint authnService, nint authIdentity, nint session, out nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionCommit0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmTransactionAbort0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerAdd0(nint engineHandle, in SubLayer subLayer, nint securityDescriptor);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerGetByKey0(nint engineHandle, in Guid key, out nint subLayer);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, in Guid key);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterAdd0(nint engineHandle, in Filter filter, nint securityDescriptor, out ulong id);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterDeleteByKey0(nint engineHandle, in Guid key);
    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmFilterGetByKey0(nint engineHandle, in Guid key, out nint filter);
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    private static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);
    [DllImport("fwpuclnt.dll")]
    private static extern void FwpmFreeMemory0(ref nint memory);
}
