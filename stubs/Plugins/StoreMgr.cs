// Stands in for the billing plug-in's face (eltero.StoreMgr): a store where nothing is owned and purchases fail.
namespace eltero
{
    using System.Collections.Generic;

    public static class StoreMgr
    {
        public class Item
        {
            public string descName;
            public bool persistent;
        }

        /// <summary>
        /// what a purchase answers: below 0 failed, 0 cancelled, above 0 bought; only a test sets it otherwise
        /// </summary>
        public static int purchase_result = -1;

        static bool s_logged_in;
        static bool s_synced;
        static List<string> s_purchased = new List<string>();

        public static string StoreName
        {
            get { return "the store"; }
        }

        public static bool IsBusy
        {
            get { return false; }
        }

        public static bool IsLoggedIn
        {
            get { return s_logged_in; }
        }

        public static bool IsSynced
        {
            get { return s_synced; }
        }

        public static int LastPurchaseResult { get; private set; }

        public static void Login()
        {
            s_logged_in = true;
        }

        /// <summary>
        /// nothing was bought before
        /// </summary>
        public static void RestoreTransaction()
        {
            s_synced = true;
        }

        public static Item GetItem(string name)
        {
            Item item = new Item();
            item.descName = name;
            item.persistent = true;
            return item;
        }

        public static bool IsPurchased(string name)
        {
            return s_purchased.Contains(name);
        }

        public static void Purchase(string name)
        {
            LastPurchaseResult = purchase_result;
            if (purchase_result > 0)
            {
                s_purchased.Add(name);
            }
        }
    }
}
