/*
 * Binds the native pokerengine library through P/Invoke and maps its C results to managed models.
 * The constructor first checks the library's API version and then reads its version string. Every
 * native call that returns an int status goes through Check: a non-zero status makes Check read
 * the library's last error text and throw PokerEngineException with that status. The pot-odds and
 * EV calls return doubles directly and bypass Check. TryCreate turns library-loading and version
 * failures into a false result with the message.
 */
using System.Runtime.InteropServices;
using System.Text;
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Engine;

/// <summary>Échec remonté par l'extension native (code et message explicites).</summary>
public sealed class PokerEngineException : Exception
{
    /// <summary>
    /// Code holds the native status returned by the failing call, or -100 when the constructor
    /// rejects the API version.
    /// </summary>
    public PokerEngineException(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}

/// <summary>
/// Binding P/Invoke vers la bibliothèque native <c>pokerengine</c> (API v1). Implémente
/// <see cref="IPokerEngine"/> : toute la logique de calcul est dans la bibliothèque native.
/// </summary>
public sealed class NativePokerEngine : IPokerEngine
{
    /// <summary>
    /// The constructor compares pe_api_version against this value and refuses to build the engine
    /// on any other value.
    /// </summary>
    public const int ExpectedApiVersion = 1;
    /// <summary>
    /// The runtime resolves the library on the first native call, which is pe_api_version in the
    /// constructor. A missing library therefore surfaces there as DllNotFoundException.
    /// </summary>
    private const string Dll = "pokerengine";

    // --- API native -----------------------------------------------------------

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int pe_api_version();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pe_engine_version();

    /// <summary>
    /// Read only by Check after a non-zero status. The returned pointer is converted to a string
    /// and is not freed here.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pe_last_error();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int pe_evaluate([MarshalAs(UnmanagedType.LPUTF8Str)] string cards,
        out PeHandValue result);

    /// <summary>
    /// specs is an array of pointers to UTF-8 range strings that the caller allocates and frees; n
    /// is the number of entries.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int pe_equity(IntPtr[] specs, int n,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string board,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string dead,
        ulong iterations, ulong seed, out PeEquityResult result);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int pe_range_combos([MarshalAs(UnmanagedType.LPUTF8Str)] string range,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string blocked, out int combos, out double weight);

    /// <summary>
    /// The native side writes outs as text into outCards, up to outLen bytes, and [Out] copies the
    /// bytes back into the managed array.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int pe_outs([MarshalAs(UnmanagedType.LPUTF8Str)] string hero,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string villain, [MarshalAs(UnmanagedType.LPUTF8Str)] string board,
        out int count, [Out] byte[] outCards, int outLen);

    /// <summary>
    /// These three return a plain double with no status code, so their results are never passed to
    /// Check.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern double pe_pot_odds(double pot, double call);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern double pe_ev_call(double equity, double pot, double call);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern double pe_ev_bet(double fe, double pot, double bet, double eq);

    // --- Structures miroir des layouts C ---------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct PeHandValue
    {
        /// <summary>
        /// Field order and types must match the C struct exactly. description is a fixed 64-byte
        /// buffer holding NUL-terminated UTF-8 text.
        /// </summary>
        public uint value;
        public int category;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] description;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PeEquityResult
    {
        public int players;
        public int method;
        public ulong trials;

        /// <summary>
        /// Each array has exactly 10 slots, one per seat. CalculateEquity reads only the first
        /// players entries.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public double[] equity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public double[] win;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public double[] tie;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public double[] std_error;
    }

    // ------------------------------------------------------------------------

    public NativePokerEngine()
    {
        // The version check runs before any other native call, so an incompatible library never
        // reaches a calculation.
        var apiVersion = pe_api_version();
        if (apiVersion != ExpectedApiVersion)
            throw new PokerEngineException(-100,
                $"Version d'API du moteur incompatible : {apiVersion} (attendue {ExpectedApiVersion})");

        // A null pointer converts to null, which is replaced by "inconnue".
        Version = Marshal.PtrToStringUTF8(pe_engine_version()) ?? "inconnue";
    }

    /// <summary>
    /// Charge le moteur si la bibliothèque native est disponible ; sinon renvoie l'erreur
    /// sans lever d'exception.
    /// </summary>
    public static bool TryCreate(out NativePokerEngine? engine, out string? error)
    {
        try
        {
            engine = new NativePokerEngine();
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException or PokerEngineException)
        {
            engine = null;
            error = ex.Message;
            return false;
        }
    }

    public string Version { get; }

    public HandEvaluation EvaluateHand(IEnumerable<Card> cards)
    {
        // Check throws before the result is read, so result is only used after a zero status.
        Check(pe_evaluate(Card.Format(cards), out var result));
        // Decodes up to the first zero byte. For example, text followed by a zero at index 4
        // decodes bytes 0–3; with no zero, all 64 bytes are decoded.
        var length = Array.IndexOf(result.description, (byte)0);
        var description = Encoding.UTF8.GetString(result.description, 0,
            length < 0 ? result.description.Length : length);
        // The native category integer is cast straight to HandCategory without a range check.
        return new HandEvaluation(result.value, (HandCategory)result.category, description);
    }

    public EquityResult CalculateEquity(EquityRequest request)
    {
        // Les ranges sont copiées en UTF-8 dans de la mémoire non gérée, libérée en sortie.
        var specs = request.Players.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        try
        {
            // Check can throw here; because this is inside try, the finally block still frees the
            // range strings.
            Check(pe_equity(specs, specs.Length, request.Board, request.Dead,
                request.Iterations, request.Seed, out var r));

            var players = Enumerable.Range(0, r.players)
                .Select(i => new PlayerEquity(r.equity[i], r.win[i], r.tie[i], r.std_error[i]))
                .ToList();
            // A method value of 1 maps to Exact; any other value maps to Approximate.
            return new EquityResult(r.method == 1 ? ResultKind.Exact : ResultKind.Approximate,
                r.trials, players);
        }
        finally
        {
            // Frees each pointer allocated by StringToCoTaskMemUTF8 exactly once, on success or on
            // exception.
            foreach (var p in specs) Marshal.FreeCoTaskMem(p);
        }
    }

    public PotOddsResult CalculatePotOdds(double potBeforeCall, double callAmount)
    {
        var odds = pe_pot_odds(potBeforeCall, callAmount);
        // The single native result fills both fields of PotOddsResult.
        return new PotOddsResult(odds, odds);
    }

    public double CalculateEV(double equity, double potBeforeCall, double callAmount) =>
        pe_ev_call(equity, potBeforeCall, callAmount);

    public double CalculateBetEV(double foldProbability, double pot, double bet, double equityWhenCalled) =>
        pe_ev_bet(foldProbability, pot, bet, equityWhenCalled);

    public OutsResult CalculateOuts(string hero, string villain, string board)
    {
        // The native outs text must fit in 512 bytes. It is decoded up to the first zero byte and
        // parsed as cards, while count comes separately from the native call.
        var buffer = new byte[512];
        Check(pe_outs(hero, villain, board, out var count, buffer, buffer.Length));
        var length = Array.IndexOf(buffer, (byte)0);
        var text = Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        return new OutsResult(count, Card.ParseMany(text));
    }

    public (int Combos, double Weight) CountCombos(string range, string blocked = "")
    {
        Check(pe_range_combos(range, blocked, out var combos, out var weight));
        return (combos, weight);
    }

    private static void Check(int rc)
    {
        // Zero means success; any other status becomes the exception's Code.
        if (rc == 0) return;
        var message = Marshal.PtrToStringUTF8(pe_last_error()) ?? "erreur inconnue";
        throw new PokerEngineException(rc, message);
    }
}
