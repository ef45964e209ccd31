using System.Collections.Generic;

namespace TallaRa.Services;

/// <summary>
/// 게이트웨이 엔드포인트 해석 결과.
/// </summary>
public sealed record GatewayTarget(
    IReadOnlyList<string> Hosts,
    int Port,
    string Source);
