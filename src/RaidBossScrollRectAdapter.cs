/*
 * Drives a recycled scroll list of raid boss cards. The MonoBehaviour owns an inner adapter built
 * in Start and the serialized MyBossParams, whose data list holds one Bundle plus flee callback
 * per boss. Init must run after Start and binds the adapter once, OnReceivedNewModels replaces the
 * list and resizes the adapter, and ForceRefresh asks it to relayout. For each visible index the
 * adapter creates or reuses a RaidBossViewHolder, and UpdateViewsHolder rewrites the card's texts,
 * colors and button states from the Bundle at that index, so a recycled card does not keep the
 * look of the boss it showed before.
 */
using UnityEngine;
using System.Collections.Generic;
using CotcSdk;
using System;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using UnityEngine.UI;
using frame8.Logic.Misc.Visual.UI;
using I2.Loc;

namespace BraneBex
{
    public class RaidBossScrollRectAdapter : MonoBehaviour
    {
        /// <summary>
        /// Handed to the inner adapter in Init; its data list is what itemIndex indexes into during
        /// UpdateViewsHolder.
        /// </summary>
        public MyBossParams adapterParams;

        /// <summary>
        /// Stays null until Start runs, so Init, OnReceivedNewModels and ForceRefresh must not be
        /// called before Start.
        /// </summary>
        InternalRaidBossScrollRectAdapter _Adapter;
        /// <summary>
        /// Guards Init so the adapter is bound to adapterParams only once.
        /// </summary>
        bool alreadyInit;

        /// <summary>
        /// One list entry: the boss Bundle read by key in UpdateViewsHolder, and the callback
        /// handed to the card's OnFlee.
        /// </summary>
        public class sBossDatas
        {
            public Bundle datas;
            public Action onBossFlee;
        }

        [System.Serializable]
        public class MyBossParams : BaseParams
        {
            /// <summary>
            /// Template cloned for every card; its rect height is also the height of every row.
            /// </summary>
            public RectTransform prefab;
            public List<sBossDatas> data = new List<sBossDatas>();
            public Color engageColor = new Color(1.0f,1.0f,1.0f);
            public Color helpRequestColor = new Color(1.0f,1.0f,1.0f);
            public Color defeatedColor = new Color(1.0f,1.0f,1.0f);
            public Color hpWithDamageColor = new Color(1.0f,1.0f,0.2f);
            public Color revengeBossColor = new Color(1.0f,1.0f,1.0f);

            private MyBossParams()
            {
            }

            public void Init()
            {
            }
        }

        public class RaidBossViewHolder : BaseItemViewsHolder
        {
            public ButtonRaidBossPrefab modelView;

            public override void CollectViews()
            {
                base.CollectViews();

                // The card component is looked up on the cloned root, so the prefab root must
                // carry a ButtonRaidBossPrefab.
                modelView = root.GetComponent<ButtonRaidBossPrefab>();
            }
        }

        class InternalRaidBossScrollRectAdapter : ScrollRectItemsAdapter8<MyBossParams, RaidBossViewHolder>
        {

            protected override RaidBossViewHolder CreateViewsHolder (int itemIndex)
            {
                var instance = new RaidBossViewHolder();
                instance.root = (Instantiate(_Params.prefab.gameObject) as GameObject).transform as RectTransform;

                // The prefab may be kept inactive as a template, so the clone is switched on
                // before its views are collected.
                if(instance.root.gameObject.activeSelf == false)
                    instance.root.gameObject.SetActive(true);

                instance.CollectViews();

                return instance;
            }

            protected override float GetItemHeight (int index)
            {
                // All rows share the prefab height, so no per-item measuring is done.
                return _Params.prefab.rect.height;
            }

            protected override float GetItemWidth (int index)
            {
                return 0f;
            }

            protected override void UpdateViewsHolder (RaidBossViewHolder newOrRecycled)
            {

                // A recycled holder may have been disabled, so each update turns its root back on.
                if(newOrRecycled.root.gameObject.activeSelf == false)
                    newOrRecycled.root.gameObject.SetActive(true);

                // Get raid id
                int raidID  = _Params.data[newOrRecycled.itemIndex].datas["ID"].AsInt(0);
                long hp     = _Params.data[newOrRecycled.itemIndex].datas["HP"].AsLong(0);
                // initialHP is scaled to millions for the label: 2,500,000 becomes 2.5, so hp
                // 1,200,000 is shown as 1,200,000/2.5M.
                double initialHP = (_Params.data[newOrRecycled.itemIndex].datas["initialHP"].AsDouble(0f))/1000000.0f;

                newOrRecycled.modelView.bossID = raidID;

                // The two-digit id picks the localized name term while the icon uses a five-digit
                // form: id 7 gives merc_name_07 and character_icon_00007.
                var characterID = _Params.data[newOrRecycled.itemIndex].datas["characterID"].AsInt(0).ToString("D2");
                newOrRecycled.modelView.bossName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + characterID);

                // A boss at or below zero hp shows just 0, without the maximum part.
                if (hp <= 0)
                    newOrRecycled.modelView.HP.text = "0";
                else
                    newOrRecycled.modelView.HP.text = hp.ToString("N00",Utility.GetCurrentCultureInfo()) + "/" + initialHP + "M";
                // Scaling back by a million compares against the raw maximum, so any boss below
                // full health is tinted: hp 1,200,000 of 2,500,000 takes hpWithDamageColor.
                if (hp < initialHP * 1000000.0f)
                    newOrRecycled.modelView.HP.color = _Params.hpWithDamageColor;
                else
                    newOrRecycled.modelView.HP.color = new Color(1.0f,1.0f,1.0f);
                // The gauge divides by the raw initialHP as a double, so 1,200,000 of 2,500,000
                // fills 0.48.
                newOrRecycled.modelView.gaugeHP.fillAmount = (float)(hp/_Params.data[newOrRecycled.itemIndex].datas["initialHP"].AsDouble(0));
                newOrRecycled.modelView.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_icon_" + _Params.data[newOrRecycled.itemIndex].datas["characterID"].AsInt(0).ToString("D5"));
                // A missing level falls back to 1.
                newOrRecycled.modelView.level.text = "" + _Params.data[newOrRecycled.itemIndex].datas["level"].AsInt(1);
                newOrRecycled.modelView.points.text = _Params.data[newOrRecycled.itemIndex].datas["points"].AsLong().ToString("N00",Utility.GetCurrentCultureInfo());

                //Set creator's ID
                newOrRecycled.modelView.ownerID = _Params.data[newOrRecycled.itemIndex].datas["firstGamerID"].AsString();

                // if the bundle don't include the gamerID we set it to the one of the player
                if(newOrRecycled.modelView.ownerID == "")
                    newOrRecycled.modelView.ownerID = Singleton<CotCManager>.Instance.Gamer.GamerId;

                // Set MVP for player
                if(_Params.data[newOrRecycled.itemIndex].datas["leaderboard"].AsArray().Count > 0 && (int)_Params.data[newOrRecycled.itemIndex].datas["leaderboard"][0]["damage"] > 0 && _Params.data[newOrRecycled.itemIndex].datas["leaderboard"][0]["gamerID"].AsString(null) == Singleton<CotCManager>.Instance.Gamer.GamerId)
                {
                    // The MVP badge shows only when the first leaderboard entry has positive
                    // damage and belongs to the local gamer.
                    newOrRecycled.modelView.playerIsMVP.SetActive(true);
                }
                else
                {
                    newOrRecycled.modelView.playerIsMVP.SetActive(false);
                }

                // The rising break indicator stays on while breakEndDate lies after the cached
                // server time.
                if(_Params.data[newOrRecycled.itemIndex].datas["breakEndDate"].AsLong() > Singleton<GameManager>.Instance.mServerTime)
                {
                    newOrRecycled.modelView.risingBreakStatusActive.SetActive(true);
                }
                else
                {
                    newOrRecycled.modelView.risingBreakStatusActive.SetActive(false);
                }

                // Boss needs to be accepted
                if(newOrRecycled.modelView.ownerID != Singleton<CotCManager>.Instance.Gamer.GamerId && !_Params.data[newOrRecycled.itemIndex].datas["accepted"].AsBool())
                {
                    // Help request branch: another player's boss not yet accepted offers only
                    // Accept, and shows a title instead of the timer.
                    newOrRecycled.modelView.acceptButton.SetActive(true);
                    newOrRecycled.modelView.engageButton.SetActive(false);
                    newOrRecycled.modelView.collectButton.SetActive(false);
                    newOrRecycled.modelView.logButton.SetActive(false);
                    newOrRecycled.modelView.titleObject.SetActive(true);
                    newOrRecycled.modelView.timerObject.SetActive(false);
                    newOrRecycled.modelView.titleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_RAID_HELP_REQUEST");
                    newOrRecycled.modelView.header.color = _Params.helpRequestColor;
                    newOrRecycled.modelView.stroke.color = _Params.helpRequestColor;
                }
                // Boss is defeated
                else if(hp <= 0)
                {
                    // Defeated branch: Collect is offered until the Bundle's collected flag is
                    // set, and the log button is shown in either case.
                    newOrRecycled.modelView.acceptButton.SetActive(false);
                    newOrRecycled.modelView.engageButton.SetActive(false);
                    // Test if the boss is collected
                    if(!_Params.data[newOrRecycled.itemIndex].datas["collected"].AsBool())
                    {
                        newOrRecycled.modelView.collectButton.SetActive(true);
                    }
                    else
                    {
                        newOrRecycled.modelView.collectButton.SetActive(false);
                    }

                    newOrRecycled.modelView.logButton.SetActive(true);
                    newOrRecycled.modelView.titleObject.SetActive(true);
                    newOrRecycled.modelView.titleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_RAID_BOSS_DEFEATED");
                    newOrRecycled.modelView.timerObject.SetActive(false);
                    newOrRecycled.modelView.header.color = _Params.defeatedColor;
                    newOrRecycled.modelView.stroke.color = _Params.defeatedColor;
                }
                else
                {
                    // Fight still running: only Engage is shown, and the timer replaces the title.
                    newOrRecycled.modelView.acceptButton.SetActive(false);
                    newOrRecycled.modelView.engageButton.SetActive(true);
                    newOrRecycled.modelView.collectButton.SetActive(false);
                    newOrRecycled.modelView.logButton.SetActive(false);
                    newOrRecycled.modelView.titleObject.SetActive(false);
                    newOrRecycled.modelView.timerObject.SetActive(true);

                    // if request help colors
                    if(newOrRecycled.modelView.ownerID != Singleton<CotCManager>.Instance.Gamer.GamerId)
                    {
                        // An accepted boss owned by someone else keeps the help request colors;
                        // the player's own boss uses engageColor.
                        newOrRecycled.modelView.header.color = _Params.helpRequestColor;
                        newOrRecycled.modelView.stroke.color = _Params.helpRequestColor;
                    }
                    // if engage color
                    else
                    {
                        newOrRecycled.modelView.header.color = _Params.engageColor;
                        newOrRecycled.modelView.stroke.color = _Params.engageColor;
                    }
                }

                //CallBack when boss flee
                newOrRecycled.modelView.fleeTimeEnd = _Params.data[newOrRecycled.itemIndex].datas["fleeTimeEnd"].AsLong();

                // Each update passes the callback stored for the current index to the card.
                newOrRecycled.modelView.OnFlee(_Params.data[newOrRecycled.itemIndex].onBossFlee);

                // A living boss whose flee time has passed overrides the branch above with the
                // fled title and defeated colors; Collect stays hidden because both living-boss
                // branches already hid it.
                if(newOrRecycled.modelView.fleeTimeEnd < Singleton<GameManager>.Instance.mServerTime && hp > 0)
                {
                    newOrRecycled.modelView.acceptButton.SetActive(false);
                    newOrRecycled.modelView.engageButton.SetActive(false);
                    newOrRecycled.modelView.logButton.SetActive(false);
                    newOrRecycled.modelView.titleObject.SetActive(true);
                    newOrRecycled.modelView.titleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_RAID_BOSS_FLED");
                    newOrRecycled.modelView.timerObject.SetActive(false);
                    newOrRecycled.modelView.header.color = _Params.defeatedColor;
                    newOrRecycled.modelView.stroke.color = _Params.defeatedColor;
                }

                // Sharing status
                if(_Params.data[newOrRecycled.itemIndex].datas["shareType"] == "team")
                {
                    // shareType team shows the allies icon only.
                    newOrRecycled.modelView.sharingStatusPrivate.SetActive(false);
                    newOrRecycled.modelView.sharingStatusAllies.SetActive(true);
                    newOrRecycled.modelView.sharingStatusWorld.SetActive(false);
                }
                else if(_Params.data[newOrRecycled.itemIndex].datas["shareType"] == "all")
                {
                    // shareType all shows the world icon only.
                    newOrRecycled.modelView.sharingStatusPrivate.SetActive(false);
                    newOrRecycled.modelView.sharingStatusAllies.SetActive(false);
                    newOrRecycled.modelView.sharingStatusWorld.SetActive(true);
                }
                else
                {
                    // Any other shareType value shows the private icon.
                    newOrRecycled.modelView.sharingStatusPrivate.SetActive(true);
                    newOrRecycled.modelView.sharingStatusAllies.SetActive(false);
                    newOrRecycled.modelView.sharingStatusWorld.SetActive(false);
                }

                if(_Params.data[newOrRecycled.itemIndex].datas["bossType"] == "revenge")
                {
                    // Checked last so revenge bosses keep revengeBossColor over whichever state
                    // color was set above, fled and defeated included.
                    newOrRecycled.modelView.header.color = _Params.revengeBossColor;
                    newOrRecycled.modelView.stroke.color = _Params.revengeBossColor;
                }
            }
        }


        // the constructor is called by MonoBehaviour
        // We don't instantiate the _Adapter here, because this is called at compile-time, and this triggers the errors relayed in the wiki (explained why in-depth).
        // So, "initialize" the script at runtime, in Start(), when we'll have access to rect dimensions etc.
        void Start() { _Adapter = new InternalRaidBossScrollRectAdapter(); }

        /// <summary>
        /// Disposes the adapter only if Start created it.
        /// </summary>
        void OnDestroy()
        {
            // remember to free all resources, delete bitmaps, stop tasks and threads, etc if any
            if(_Adapter != null)
                _Adapter.Dispose();
        }

        public void Init()
        {
            // Binds adapter and params on the first call; later calls only keep the flag set.
            if(!alreadyInit)
            {
                _Adapter.Init(adapterParams);
                adapterParams.Init();
            }
            alreadyInit = true;
        }

        public void OnReceivedNewModels(List<sBossDatas> inboxMessages)
        {
            // The incoming entries are copied into the params list, so the caller's list is not
            // held; the adapter is then resized to the new count.
            adapterParams.data.Clear();
            adapterParams.data.AddRange(inboxMessages);
            _Adapter.ChangeItemCountTo(adapterParams.data.Count);
        }

        public void ForceRefresh()
        {
            // Leaves the data untouched and only tells the adapter that the scroll view size
            // changed.
            _Adapter.NotifyScrollViewSizeChanged();
        }
    }
}
