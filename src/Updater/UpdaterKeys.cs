namespace Talrarix.Launcher.Updater;

/// <summary>
/// The pinned key ring the built-in key trusts: the moduli (base64, exponent AQAB) whose
/// signatures on a channel pointer are accepted. The built-in key is the only one known.
/// </summary>
public static class UpdaterKeys
{
    public static readonly string[] TrustedModuliBase64 =
    {
        "2QkylcXsFwvnzYfivKjmZ1BxdkwHkIK12RYuJZtImSTCBVEz+fTQZLTpCCkAx6MOnm7S434u/1V0Tn0U9DQQWXDXAI0WYV+iMw6g3SHnefO0hvGGl4q2OdIG0ut3FUxUtz5WXByGYE7v5aTe6kmRSJeOurZ6b5uC6Q23rDuASscNe0dleQntQSC+2HgLKdFTodzRBjyhQ+wwRXRLzUDi/6Nr4xqlcSCrRpOxTS6Q1AelQJXtdNubWBUe8orxUPeFsQzHM87aXtxJe9y5IVWPvtYNXOp6b2bXmfkyR+3P+gVBgZ+0erw98NBSJqEkc0w70HNj9rOGUGZlWUHRcnwcsw==",
    };
}
