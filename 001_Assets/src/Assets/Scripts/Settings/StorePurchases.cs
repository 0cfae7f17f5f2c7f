/*
 * Runs one store purchase at a time as a coroutine driving the eltero store and popup managers. It
 * checks the network and logs in if needed. Off iPhone, it also restores earlier transactions when
 * the store is not yet synced. It then buys the item unless it is already owned and shows a popup
 * for the outcome. Each store call is followed by polling StoreMgr.IsBusy once per frame until it
 * finishes, and the busy flag set in Purchase is cleared at the end of the coroutine whichever
 * branch it takes.
 */
using UnityEngine;
using System.Collections;

public class StorePurchaseMgr : MonoBehaviour
{
    public delegate void PurchaseResultDelegate(string item, bool successful);

    /// <summary>
    /// True from the moment Purchase accepts a request until PurchaseSequence reaches its end.
    /// </summary>
    bool m_is_busy;

    public bool IsBusy
    {
        get { return m_is_busy; }
    }

    public void Purchase(string item, PurchaseResultDelegate purchase_result_delegate)
    {
        // A request made while another is running is rejected at once and reported to its own
        // callback as unsuccessful; the running purchase carries on.
        if (IsBusy)
        {
            Debug.LogWarning("StorePurchaseMgr busy...");
            if (purchase_result_delegate != null)
                purchase_result_delegate(item, false);
            return;
        }
        m_is_busy = true;

        StartCoroutine(PurchaseSequence(item, purchase_result_delegate));
    }

    IEnumerator PurchaseSequence(string item_name, PurchaseResultDelegate purchase_result_delegate)
    {
        // When the network check fails, nothing happens here besides clearing the busy flag below.
        if (PopupUtil.network_check())
        {
            eltero.PopupMgr.ShowPopup("Connecting...", "Connecting to " + eltero.StoreMgr.StoreName + ".", eltero.PopupMgr.Style.ANIM);
            while (eltero.StoreMgr.IsBusy) yield return null;

            if (!eltero.StoreMgr.IsLoggedIn)
            {
                eltero.StoreMgr.Login();
                while (eltero.StoreMgr.IsBusy) yield return null;
            }

            if (eltero.StoreMgr.IsLoggedIn)
            {
                // A failed restore is reported but does not stop the purchase.
                if (Application.platform != RuntimePlatform.IPhonePlayer
                    && !eltero.StoreMgr.IsSynced)
                {
                    eltero.PopupMgr.HidePopup();
                    eltero.PopupMgr.ShowPopup("Connecting...", "Checking for previous purchases.", eltero.PopupMgr.Style.ANIM);
                    eltero.StoreMgr.RestoreTransaction();
                    while (eltero.StoreMgr.IsBusy) yield return null;
                    eltero.PopupMgr.HidePopup();
                    if (!eltero.StoreMgr.IsSynced)
                    {
                        eltero.PopupMgr.ShowPopup("Oops!", "Sorry, we could not restore\nyour previous purchases!", eltero.PopupMgr.Style.TEXT_OK);
                        while (eltero.PopupMgr.PopupIsShowing) yield return null;
                    }

                    // Puts back the connecting popup that the restore step replaced.
                    eltero.PopupMgr.ShowPopup("Connecting...", "Connecting to " + eltero.StoreMgr.StoreName + ".", eltero.PopupMgr.Style.ANIM);
                }

                string item_title = eltero.StoreMgr.GetItem(item_name).descName;
                bool is_persistent = eltero.StoreMgr.GetItem(item_name).persistent;
                // Items already purchased are not bought again; the else branch closes the popup
                // and confirms a restore for persistent items.
                if (!eltero.StoreMgr.IsPurchased(item_name))
                {
                    eltero.StoreMgr.Purchase(item_name);
                    while (eltero.StoreMgr.IsBusy) yield return null;
                    eltero.PopupMgr.HidePopup();

                    // Negative means failure, zero means cancelled, positive means success; for
                    // example, a result of 0 on iPhone shows no popup at all.
                    int purchaseResult = eltero.StoreMgr.LastPurchaseResult;
                    if (purchaseResult < 0)
                    {
                        if (Application.platform != RuntimePlatform.IPhonePlayer)
                            eltero.PopupMgr.ShowPopup("Oops!", "Could not complete purchase.\nCheck your settings and try again!", eltero.PopupMgr.Style.TEXT_OK);
                        else
                            eltero.PopupMgr.ShowPopup("Oops!", "Could not complete transaction.\nCheck your settings and try again!", eltero.PopupMgr.Style.TEXT_OK);
                    }
                    else if (purchaseResult == 0)
                    {
                        if (Application.platform != RuntimePlatform.IPhonePlayer)
                            eltero.PopupMgr.ShowPopup("Canceled!", "Your purchase has been canceled.", eltero.PopupMgr.Style.TEXT_CLOSE);
                    }
                    else
                    {
                        // Persistent items on iPhone get the "unlocked" wording, and every other
                        // success gets "purchased".
                        if (!(Application.platform == RuntimePlatform.IPhonePlayer && is_persistent))
                            eltero.PopupMgr.ShowPopup("Thank You!", "You have purchased " + item_title + "!", eltero.PopupMgr.Style.TEXT_CLOSE);
                        else
                            eltero.PopupMgr.ShowPopup("Thank You!", "You have unlocked " + item_title + "!", eltero.PopupMgr.Style.TEXT_CLOSE);
                    }
                }
                else
                {
                    eltero.PopupMgr.HidePopup();
                    if (is_persistent)
                    {
                        eltero.PopupMgr.ShowPopup("Thank You!", "Previous purchase restored!", eltero.PopupMgr.Style.TEXT_CLOSE);
                    }
                }
            }
            else
            {
                eltero.PopupMgr.HidePopup();
                eltero.PopupMgr.ShowPopup("Oops!", "We cannot access your account.\nCheck your settings and try again!", eltero.PopupMgr.Style.TEXT_OK);
            }
        }
        m_is_busy = false;
    }

}
