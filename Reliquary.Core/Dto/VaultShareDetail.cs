namespace Reliquary.Core.Dto;

/// <summary>One share of an owned vault node plus its current grantees. GET …/vaultshares.</summary>
public sealed record VaultShareDetail(VaultShareInfo Share, IReadOnlyList<VaultGrantInfo> Grantees);

/// <summary>POST /api/vaultshares/redeem body — the public link token supplied by the share URL.</summary>
public sealed record RedeemVaultShareRequest(string Token);

/// <summary>The node the grantee can access after redeeming a share, with the token-erased node projection
/// (the capability lives in the URL, never in JSON) and whether the redemption changed anything.</summary>
public sealed record RedeemVaultShareResponse(VaultNodeInfo Node, bool AlreadyMember);
