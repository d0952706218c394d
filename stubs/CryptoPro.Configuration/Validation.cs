// Stand-in for the outside library CryptoPro.Configuration (not available here): runs a list of conditions, each of which throws when it does not hold.
using System.Collections.Generic;
using CryptoPro.Native;

namespace CryptoPro.Configuration
{
    public class Validation
    {
        private readonly List<ICondition> conditions = new List<ICondition>();

        public void Add(ICondition condition)
        {
            this.Add(condition, true);
        }

        /// <summary>Выключенное условие не проверяется.</summary>
        public void Add(ICondition condition, bool enabled)
        {
            Guard.IsNotNull(condition, "condition");
            if (enabled)
            {
                this.conditions.Add(condition);
            }
        }

        /// <summary>Проверяет условия по порядку; первое невыполненное бросает свое исключение.</summary>
        public void Do()
        {
            foreach (ICondition condition in this.conditions)
            {
                condition.Verify();
            }
        }
    }
}
