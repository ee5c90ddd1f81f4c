/*
 * Keeps a profile's connected-account list in step with its top-level account fields. All treats a
 * null or empty Accounts list as one account built from those fields. Remove and Add both work on
 * that list and copy the chosen account back into the top-level fields.
 */
namespace BrataRa;

public static class AccountProfiles
{
  public static List<AccountSettings> All(Profile profile) =>
    profile.Accounts is { Count: > 0 } a ? a :
    [new AccountSettings(profile.Account, profile.Start, profile.SourceTimezone, profile.Fees)];

  public static Profile? RemoveAuthorized(Profile profile, string origin, string userId, string account)
  {
    if (profile.UserId != userId || profile.WebsiteOrigin != origin) throw new InvalidOperationException("Connection does not belong to this login and website.");
    return Remove(profile, account);
  }

  public static Profile? Remove(Profile profile, string account)
  {
    var accounts = All(profile);
    if (!accounts.Any(a => a.Account == account)) throw new InvalidOperationException("This ATAS account is not connected.");
    var remaining = accounts.Where(a => a.Account != account).ToList();
    if (remaining.Count == 0) return null;
    // Keeps the current account if it survives the removal, otherwise falls back to the first
    // remaining one.
    var selected = remaining.FirstOrDefault(a => a.Account == profile.Account) ?? remaining[0];
    return profile with { Account = selected.Account, Start = selected.Start, SourceTimezone = selected.SourceTimezone, Fees = selected.Fees, Accounts = remaining };
  }

  public static Profile Add(Profile? previous, Profile authorized)
  {
    var accounts = previous?.UserId == authorized.UserId ? All(previous).ToList() : [];
    var existing = accounts.FirstOrDefault(a => a.Account == authorized.Account);
    // A reconnected account keeps its earlier Start but takes the newly authorized timezone and
    // fees.
    var selected = new AccountSettings(authorized.Account, existing?.Start ?? authorized.Start, authorized.SourceTimezone, authorized.Fees);
    accounts.RemoveAll(a => a.Account == selected.Account);
    accounts.Add(selected);
    // The check runs after adding, so 50 accounts pass and a 51st throws.
    if (accounts.Count > 50) throw new Exception("A maximum of 50 ATAS accounts can be connected on this PC.");
    return authorized with { Start = selected.Start, Accounts = accounts };
  }
}
