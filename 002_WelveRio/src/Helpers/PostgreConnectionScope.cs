using System;
using System.Transactions;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Runs work against the PostgreSQL system database in one scope: the connections it opens
    /// enlist in one transaction, committed when the work ends without an exception.
    /// </summary>
    public static class PostgreConnectionScope
    {
        public static void DoInScope(Action work)
        {
            var options = new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted };
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
            {
                work();
                scope.Complete();
            }
        }
    }
}
