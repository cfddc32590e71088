using System.Collections.Generic;

namespace rage
{
    /// <summary>
    /// Banks are the same bank where their paths are.
    /// </summary>
    public class BankComparer : IEqualityComparer<Bank>
    {
        public bool Equals(Bank x, Bank y)
        {
            return x.Path == y.Path;
        }

        public int GetHashCode(Bank bank)
        {
            return bank.Path.GetHashCode();
        }
    }
}
