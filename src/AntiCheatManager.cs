using System;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Holds the anti-cheat token sent with every gamer batch, and watches for auto-clickers: too
    /// many taps in a short time on the declared menus calls onClickRepeaterDetected.
    /// </summary>
    public class AntiCheatManager : Singleton<AntiCheatManager>
    {
        public string token = string.Empty;

        /// <summary>
        /// Class names of the menus watched for repeated taps.
        /// </summary>
        public string[] declareMenus { get; set; }

        /// <summary>
        /// When false, taps are counted on every menu.
        /// </summary>
        public bool detectOnlyOnDeclareMenus;

        public Action onClickRepeaterDetected;

        /// <summary>
        /// maxClicks taps within clickWindow seconds count as an auto-clicker.
        /// </summary>
        private const int maxClicks = 10;
        private const float clickWindow = 1f;

        private readonly Queue<float> clickTimes = new Queue<float>();

        public void GetNewToken(Callback_OperationDone cbk)
        {
            Bundle input = Bundle.CreateObject();
            input["token"] = token;

            Singleton<CotCManager>.Instance.Gamer.Batches.Run("getNewToken", input).Catch(ex =>
            {
                Utility.LogError("Failed to get a token: " + ex.Message);

                if (cbk != null)
                {
                    cbk(false);
                }
            }).Done(result =>
            {
                bool ok = (int)result["code"] == 200;

                if (ok)
                {
                    token = result["token"];
                }

                if (cbk != null)
                {
                    cbk(ok);
                }
            });
        }

        void Update()
        {
            if (!Input.GetMouseButtonDown(0) || !IsWatched())
            {
                return;
            }

            float now = Time.time;
            clickTimes.Enqueue(now);

            while (clickTimes.Peek() < now - clickWindow)
            {
                clickTimes.Dequeue();
            }

            if (clickTimes.Count >= maxClicks)
            {
                clickTimes.Clear();

                if (onClickRepeaterDetected != null)
                {
                    onClickRepeaterDetected();
                }
            }
        }

        /// <summary>
        /// Whether the popup or page on top is one of declareMenus (or any menu when not
        /// restricted).
        /// </summary>
        private bool IsWatched()
        {
            if (!detectOnlyOnDeclareMenus)
            {
                return true;
            }

            MenuManager menus = Singleton<MenuManager>.Instance;
            Menu top = menus.CurrentPopup != null ? menus.CurrentPopup : menus.CurrentMenu;

            return top != null && declareMenus != null && Array.IndexOf(declareMenus, MenuManager.HelperGetMenuName(top.GetType())) >= 0;
        }
    }
}
