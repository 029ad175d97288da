namespace TowerTime.SimCore.Core;

/// <summary>Income and expense totals by TxKind for one quarter. The recorded
/// per-item lines live in the WorldState ledger for the quarter being compiled; this object only
/// keeps running totals for the quarter close.</summary>
public sealed class QuarterReport
{
    /// <summary>
    /// Sized for 18 TxKind values indexed by their byte value; a TxKind of 18 or more would throw
    /// IndexOutOfRangeException on post or read.
    /// </summary>
    private readonly long[] _income = new long[18];
    private readonly long[] _expense = new long[18];

    public long IncomeBy(TxKind kind) => _income[(byte)kind];
    public long ExpenseBy(TxKind kind) => _expense[(byte)kind];

    /// <summary>
    /// Sums are taken on every read, with no caching, so the arrays are the only state.
    /// </summary>
    public long TotalIncome { get { long s = 0; for (int i = 0; i < _income.Length; i++) s += _income[i]; return s; } }
    public long TotalExpense { get { long s = 0; for (int i = 0; i < _expense.Length; i++) s += _expense[i]; return s; } }
    public long Net => TotalIncome - TotalExpense;

    public void PostIncome(TxKind kind, long amount) => _income[(byte)kind] += amount;
    public void PostExpense(TxKind kind, long amount) => _expense[(byte)kind] += amount;

    /// <summary>
    /// Zeroes both arrays in place, so references to this report stay valid across quarters.
    /// </summary>
    public void Reset()
    {
        System.Array.Clear(_income, 0, _income.Length);
        System.Array.Clear(_expense, 0, _expense.Length);
    }

    public void WriteSave(SaveWriter w)
    {
        w.LongArray("income", _income);
        w.LongArray("expense", _expense);
    }

    /// <summary>
    /// Copies only as many entries as both sides hold: a shorter saved array leaves the remaining
    /// totals as they were, and extra saved entries are dropped. Running Reset first gives zeros
    /// for the missing kinds.
    /// </summary>
    public void ReadSave(SaveReader r)
    {
        long[] i = r.LongArray("income");
        long[] e = r.LongArray("expense");
        for (int k = 0; k < _income.Length && k < i.Length; k++) _income[k] = i[k];
        for (int k = 0; k < _expense.Length && k < e.Length; k++) _expense[k] = e[k];
    }
}
