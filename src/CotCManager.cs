using System;
using System.Collections;
using CotcSdk;
using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Owns the connection to the game server: the Cloud (got from the scene's CotcGameObject at
    /// start) and the logged-in Gamer. The login is kept between starts in PlayerPrefs: the
    /// PersistentDatasManager fields (user_id, user_secret, user_login_network, ...) plus the
    /// gamer id, which resumes the session of any kind of account.
    /// </summary>
    public class CotCManager : Singleton<CotCManager>
    {
        public Cloud Cloud;
        public Gamer Gamer;

        /// <summary>
        /// True once the Cloud is there; logins wait for it.
        /// </summary>
        public bool cotcRunning;

        /// <summary>
        /// Set when the last ping failed, cleared when one succeeds.
        /// </summary>
        public bool mLostConnection;

        private const string gamerIdKey = "gamer_id";

        /// <summary>
        /// Start, not Awake: every object of the scene is awake by then, so the scene's
        /// CotcGameObject and PersistentDatasManager are found rather than made twice.
        /// </summary>
        private void Start()
        {
            // The stored login, read before NavigationManager decides on the auto-login.
            Singleton<PersistentDatasManager>.Instance.load();

            CotcGameObject cotc = FindObjectOfType<CotcGameObject>();

            if (cotc == null)
            {
                cotc = gameObject.AddComponent<CotcGameObject>();
            }

            cotc.GetCloud().Catch(ex =>
            {
                Utility.LogError("Cloud not available: " + ex.Message);
            }).Done(cloud =>
            {
                Cloud = cloud;
                cotcRunning = true;
            });
        }

        /// <summary>
        /// Logs in the stored player (the e-mail account just typed, else the stored session),
        /// or a new anonymous player when none is stored.
        /// </summary>
        public void DoLogin(Callback_OperationDone cbk)
        {
            StartCoroutine(Login(cbk));
        }

        private IEnumerator Login(Callback_OperationDone cbk)
        {
            while (!cotcRunning)
            {
                yield return null;
            }

            PersistentDatasManager datas = Singleton<PersistentDatasManager>.Instance;
            string gamerId = PlayerPrefs.GetString(gamerIdKey, string.Empty);
            Promise<Gamer> login;

            if (datas.user_login_network == LoginNetwork.ColdCraft && datas.user_password != string.Empty)
            {
                login = Cloud.Login(LoginNetwork.ColdCraft, datas.user_id, datas.user_password);
            }
            else if (gamerId != string.Empty && datas.user_secret != string.Empty)
            {
                login = Cloud.Login(LoginNetwork.Anonymous, gamerId, datas.user_secret);
                // A session the server refuses is forgotten: the next guest login makes a new guest.
                login.Catch(ex =>
                {
                    if (ex is CotcException && ((CotcException)ex).HttpStatusCode == 401)
                    {
                        PlayerPrefs.DeleteKey(gamerIdKey);
                        datas.user_secret = string.Empty;
                        datas.save();
                    }
                });
            }
            else
            {
                datas.user_login_network = LoginNetwork.Anonymous;
                login = Cloud.LoginAnonymously();
            }

            OnLogin(login, cbk);
        }

        /// <summary>
        /// Stores the session of a successful login and fetches an anti-cheat token before
        /// reporting.
        /// </summary>
        private void OnLogin(Promise<Gamer> login, Callback_OperationDone cbk)
        {
            login.Catch(ex =>
            {
                Utility.LogError("Failed to login: " + ex.Message);

                if (cbk != null)
                {
                    cbk(false);
                }
            }).Done(gamer =>
            {
                Gamer = gamer;

                PersistentDatasManager datas = Singleton<PersistentDatasManager>.Instance;
                datas.user_secret = gamer.GamerSecret;
                // The player's name is the account's, as the server knows it.
                datas.user_name = gamer["profile"]["displayName"];

                if (datas.user_login_network == LoginNetwork.Anonymous || datas.user_id == string.Empty)
                {
                    datas.user_id = gamer.GamerId;
                }

                datas.save();
                PlayerPrefs.SetString(gamerIdKey, gamer.GamerId);
                PlayerPrefs.Save();

                Singleton<AntiCheatManager>.Instance.GetNewToken(success =>
                {
                    if (cbk != null)
                    {
                        cbk(true);
                    }
                });
            });
        }

        /// <summary>
        /// Logs in, then goes on to the data loading.
        /// </summary>
        public void ConnectPlayer(Callback_OperationDone cbk)
        {
            DoLogin(success =>
            {
                if (success)
                {
                    Singleton<MenuManager>.Instance.ShowMenu(typeof(CheckFileMenu).Name);
                }

                if (cbk != null)
                {
                    cbk(success);
                }
            });
        }

        /// <summary>
        /// Logs in with the short code of a password reset e-mail.
        /// </summary>
        public void LoginWithShorcode(string shortcode, Callback_OperationDone cbk)
        {
            OnLogin(Cloud.LoginWithShortcode(shortcode), cbk);
        }

        public void ChangePassword(string password, Callback_OperationDone cbk)
        {
            Gamer.Account.ChangePassword(password).Catch(ex =>
            {
                Utility.LogError("Failed to change password: " + ex.Message);

                if (cbk != null)
                {
                    cbk(false);
                }
            }).Done(result =>
            {
                // Only e-mail accounts have a password.
                PersistentDatasManager datas = Singleton<PersistentDatasManager>.Instance;
                datas.user_password = password;
                datas.user_login_network = LoginNetwork.ColdCraft;
                datas.save();

                if (cbk != null)
                {
                    cbk(true);
                }
            });
        }

        /// <summary>
        /// Asks the server to mail a short code for the account, then opens the popup where it is
        /// typed.
        /// </summary>
        public void ForgetPassword(string email)
        {
            Cloud.SendResetPasswordEmail(email).Catch(ex =>
            {
                Utility.LogError("Failed to send the reset e-mail: " + ex.Message);
            }).Done(result =>
            {
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupRecover).Name);
            });
        }

        public void ModifyProfile(string key, string value)
        {
            Bundle profile = Bundle.CreateObject();
            profile[key] = value;

            Gamer.Profile.Set(profile).Catch(ex =>
            {
                Utility.LogError("Failed to modify the profile: " + ex.Message);
            }).Done();
        }

        /// <summary>
        /// Ends the session and forgets the stored login, then returns to the login screen.
        /// </summary>
        public void Logout()
        {
            Gamer = null;

            MenuManager menus = Singleton<MenuManager>.Instance;
            menus.HideHeader();
            menus.HideFooter();
            menus.HidePopup(null, true, () =>
            {
                menus.ShowMenu(typeof(Login).Name, () =>
                {
                    // Once the game's pages are closed: they read the stored data as they get
                    // the focus back or leave.
                    Singleton<PersistentDatasManager>.Instance.delete();
                    StartCoroutine(UnloadGameScene());
                });
            });
        }

        /// <summary>
        /// The next login loads the game's scene again, its header and footer with it, as a reload
        /// does (ResourceManager.ForceReload); its menus are then registered anew.
        /// </summary>
        private IEnumerator UnloadGameScene()
        {
            yield return StartCoroutine(Singleton<ResourceManager>.Instance.UnloadScene(MenuManager.principalScene));
            Singleton<MenuManager>.Instance.UnRegisterMenu(null);
        }

        /// <summary>
        /// Opens the game's store page; review opens it on the reviews.
        /// </summary>
        public void OpenStorePage(bool review)
        {
            string url = "https://play.google.com/store/apps/details?id=" + Application.identifier;

            if (review)
            {
                url += "&showAllReviews=true";
            }

            Application.OpenURL(url);
        }

        public void GoStorePage()
        {
            OpenStorePage(false);
        }

        /// <summary>
        /// cbk(true) when the server accepts this client version. A version too old (515) is
        /// handled by GameManager.CheckGameState; a network failure offers a retry.
        /// </summary>
        public void CheckGameVersion(Callback_OperationDone cbk)
        {
            GameVersionData versionData = Resources.Load("GameVersionData", typeof(GameVersionData)) as GameVersionData;

            Bundle input = Bundle.CreateObject();
            input["version"] = versionData.xtralifeVersion;

            Cloud.Game.Batches.Domain("private").Run("checkGameVersion", input).Catch(ex =>
            {
                Utility.LogError("Failed to check the game version: " + ex.Message);
                Singleton<GameManager>.Instance.WaitForConnection(() => CheckGameVersion(cbk));
            }).Done(result =>
            {
                int code = result["code"];
                bool ok = Singleton<GameManager>.Instance.CheckGameState(code) && code == 200;

                if (cbk != null)
                {
                    cbk(ok);
                }
            });
        }

        /// <summary>
        /// Lets the server bring the player's stored data up to this version.
        /// </summary>
        public void ApplyPatch(Callback_OperationDone cbk)
        {
            Bundle input = Bundle.CreateObject();
            input["token"] = Singleton<AntiCheatManager>.Instance.token;

            Gamer.Batches.Run("applyPatch", input).Catch(ex =>
            {
                Utility.LogError("Failed to apply the patch: " + ex.Message);

                if (cbk != null)
                {
                    cbk(false);
                }
            }).Done(result =>
            {
                int code = result["code"];
                bool ok = Singleton<GameManager>.Instance.CheckGameState(code) && code == 200;

                if (cbk != null)
                {
                    cbk(ok);
                }
            });
        }

        /// <summary>
        /// Sets GameManager's server time (Unix ms) from the server's clock.
        /// </summary>
        public void DoPing(Callback_OperationDone cbk)
        {
            Cloud.Game.Batches.Domain("private").Run("ping", Bundle.CreateObject()).Catch(ex =>
            {
                Utility.LogError("Ping failed: " + ex.Message);
                mLostConnection = true;

                if (cbk != null)
                {
                    cbk(false);
                }
            }).Done(result =>
            {
                mLostConnection = false;
                Singleton<GameManager>.Instance.mServerTime = result["serverTime"].AsLong();

                if (cbk != null)
                {
                    cbk(true);
                }
            });
        }
    }
}
