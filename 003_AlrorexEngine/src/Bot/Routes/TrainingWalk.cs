namespace Alrorex.Engine.Bot.Routes;

using Alrorex.Engine.Game;

/// <summary>Rota ayağı: yürüyüş motorunun (Bot/Navigation) bir planını hedef
/// koordinatıyla birlikte taşır.</summary>
internal sealed class TrainingWalk
{
    private readonly Alrorex.Engine.Bot.Navigation.WalkPlan _plan;
    /// <summary>
    /// The constructor is private; instances come only from Create.
    /// </summary>
    private TrainingWalk(Alrorex.Engine.Bot.Navigation.WalkPlan plan, float x, float y, int region)
    {
        _plan = plan;
        X = x;
        Y = y;
        Region = region;
    }

    /// <summary>Hedef X.</summary>
    public float X { get; }

    /// <summary>Hedef Y.</summary>
    public float Y { get; }

    /// <summary>Hedef bölge.</summary>
    public int Region { get; }

    /// <summary>Son adımın zaman damgası.</summary>
    public long LastStepTick { get; private set; }

    /// <summary>Planın amacı.</summary>
    public string Purpose => _plan.Purpose;

    /// <summary>Gönderilen hareket sayısı.</summary>
    public int MovesSent => _plan.MovesSent;

    /// <summary>Planın son adımı (bittiyse).</summary>
    public Alrorex.Engine.Bot.Navigation.WalkStep? Final => _plan.Final;
    /// <summary>Bir yürüme adımı atar.</summary>
    public async Task<Alrorex.Engine.Bot.Navigation.WalkStep> StepAsync(GameSession session, CancellationToken ct) { LastStepTick = Environment.TickCount64; return await Alrorex.Engine.Bot.Navigation.Navigator.StepAsync(_plan, session, ct).ConfigureAwait(false); }
    /// <summary>Ayağı iptal eder.</summary>
    public void Cancel(string reason) => _plan.Cancel(reason);

    // Bölgenin 0x8000 biti doluysa koordinatlar 10 ile ölçeklenip konumla
    // planlanır; z yoksa 0 kullanılır.
    internal static TrainingWalk Create(float x, float y, int region, float? z, string purpose, Alrorex.Engine.Bot.Navigation.WalkOptions options)
    {
        // When bit 0x8000 of the region is set, the plan uses a GamePosition. The region is cast
        // to ushort, x and y are multiplied by 10 (x = 12.5 becomes 125), and z defaults to 0.
        // Otherwise x and y are passed unscaled and z is passed through as given, possibly null. X
        // and Y always keep the unscaled values.
        return new TrainingWalk((region & 32768) != 0 ? Alrorex.Engine.Bot.Navigation.WalkPlan.To(new GamePosition((ushort)region, x * 10f, z ?? 0f, y * 10f), purpose, options) : Alrorex.Engine.Bot.Navigation.WalkPlan.To(x, y, purpose, options, z), x, y, region);
    }
}
