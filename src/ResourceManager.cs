/*
 * Decides where the game's assets come from and keeps track of them. At startup it picks a texture
 * quality tier from screen size and memory, optionally loads local bundles from the streaming
 * assets folder, then opens the first scene. A list of bundle records is built from descriptors
 * read from cloud game storage, and each record gets its download URL through a separate lookup.
 * That list then drives background downloads, load checks and sprite lookups. Loading steps can be
 * queued so each one runs after the previous reports back, and localization data is fetched when
 * its version changes and cached in player preferences.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using LitJson;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BraneBex
{
	public class ResourceManager : Singleton<ResourceManager>
	{
		/// <summary>
		/// Quality suffix such as "HDR" or "HD". Lowercased, it forms the variant extension of
		/// local bundle names, so "HDR" gives "sprites_start.hdr". Start overwrites it through
		/// SetQuality.
		/// </summary>
		public string assetQuality = "HDR";
		/// <summary>
		/// Platform plus quality suffix, rebuilt by SetQuality, e.g. "_Android_HD".
		/// </summary>
		private string plateformeQualityVersion = "_Android_HDR";
		/// <summary>
		/// Version passed with local bundle paths to the bundle manager. Awake replaces it with the
		/// value from the GameVersionData resource, so the initializer only holds until then.
		/// </summary>
		private int StreamingAssetsVersion = 3;
		/// <summary>
		/// When true, Start keeps assetQuality as set in the inspector instead of choosing from the
		/// device. Start can also set it to true itself on low system memory.
		/// </summary>
		[Tooltip("Permet de forcer la qualité des graphs des asset bundles")]
		public bool forceQuality = true;
		/// <summary>
		/// Seconds waited after the local bundles load and before the first scene opens.
		/// </summary>
		public float splashscreenDisplayTime = 0.5f;

		/// <summary>
		/// Descriptors still pending: waiting for a URL lookup, or not yet found already loaded.
		/// Whichever step brings it to zero advances the load queue.
		/// </summary>
		private int nbFilesToDownload = 0;
		/// <summary>
		/// Caller callback stored by StartLoadFunctionQueue. It is invoked when the queue empties
		/// or when a step reports failure.
		/// </summary>
		private Callback_OperationDone checkServerFilesCbk;

		/// <summary>
		/// Number of queued steps at the moment StartLoadFunctionQueue was called. It is reset to
		/// zero when the queue ends or is stopped.
		/// </summary>
		private int stepCheckServerFiles = 0;
		/// <summary>
		/// Invoked on every pass through NextStepCheckServerFiles, including the first call that
		/// starts the queue. With three queued steps that all report back, it fires four times.
		/// </summary>
		public Callback cbkProgressOneStep;

		/// <summary>
		/// Untyped queue of Callback_load delegates, so each item is cast back when dequeued.
		/// </summary>
		private Queue functionQueue;
		/// <summary>
		/// Prevents a second pass over the queue from starting while one is running.
		/// </summary>
		private bool functionQueueLoadIsStarted = false;

		/// <summary>
		/// Thresholds in megabytes, compared with the reported graphics memory. Start triples both
		/// when ETC2 textures are unsupported.
		/// </summary>
		public int vRamMinForHD = 50;
		public int vRamMinForHDR = 98;
		/// <summary>
		/// When set, Start clears the bundle cache before the startup coroutine loads anything.
		/// </summary>
		public bool CleanAssetBundlesCache = false;
		/// <summary>
		/// When true, bundles are loaded from the streaming assets folder and sprite and prefab
		/// lookups fall back to them. Starting forces it on for mobile and player builds.
		/// </summary>
		[Tooltip("Permet de tester locallement les Asset Bundles si mit à true")]
		public bool bootstrapLoading = false;

		/// <summary>
		/// Streaming assets path with a trailing slash, set in Awake. It prefixes every local
		/// bundle name.
		/// </summary>
		string basePath = "";

		/// <summary>
		/// Tracks the single live instance, so a new call destroys the previous one first.
		/// </summary>
		bool refSpriteManagerInstantiate = false;
		GameObject refSpriteManagerInstance = null;
		[Tooltip("version légère une fois embarqué")]
		public GameObject refSpriteManagerLight = null;
		[Tooltip("version full pour dans l'editeur")]
		public GameObject refSpriteManager = null;

		private string[] scenePaths;

        /// <summary>
        /// Bundle description mapped from the server JSON list by property name. variant adds
        /// platform and quality to the URL key, useVersionSuffix adds the server version, and
        /// isStarter splits downloads into starter and later groups.
        /// </summary>
        public struct MyAssetBundleDescriptor
		{
			public string BundleName { get; set; }
			public int version { get; set; }
			public bool variant { get; set; }
			public bool useVersionSuffix { get; set; }
			public bool isStarter { get; set; }
		}

		/// <summary>
		/// Pairs a descriptor with its download URL. url is null until the lookup callback runs,
		/// and becomes "NOT_FOUND" when the lookup fails.
		/// </summary>
		public class MyAssetBundle
		{
			public MyAssetBundleDescriptor assetBundleDescriptor { get; set; }
			public string url { get; set; }

			public MyAssetBundle()
			{
			}

			public void assignAssetBundle(string result)
			{
				url = result;
			}
		}

		/// <summary>
		/// Named completion flags. RequestsCheck reports whether every flag is true.
		/// </summary>
		public class RequestBools
		{
			public Action<bool> callback;
			private Dictionary<string, bool> requestFinished = new Dictionary<string,bool>();
			
			public RequestBools()
			{
			}

			/// <summary>
			/// Returns true only if every registered flag is true, which includes the case where
			/// none are registered. The same value is passed to the callback when one is set.
			/// </summary>
			public bool RequestsCheck()
			{
				bool isAllRequestFinished = true;

				foreach(KeyValuePair<string, bool> item in requestFinished)
				{
					if(!item.Value)
					{
						isAllRequestFinished = false;
					}
				}

				if(callback != null)
				{
					callback(isAllRequestFinished);
				}

				return isAllRequestFinished;
			}

			/// <summary>
			/// Inserts or overwrites, so a repeated name keeps only its last state.
			/// </summary>
			public void SetRequestState(string requestName, bool state)
			{
				if (!requestFinished.ContainsKey(requestName))
				{
					requestFinished.Add(requestName, state);
				}
				else
				{
					requestFinished[requestName] = state;
				}
			}
		}

		private List<MyAssetBundle> assetBundles;

		/// <summary>
		/// Creates the collections before other components call in, because Start and later calls
		/// rely on them.
		/// </summary>
		public override void Awake()
		{
			base.Awake();
			assetBundles = new List<MyAssetBundle>();
			basePath = Application.streamingAssetsPath + "/";
			functionQueue = new Queue();
			// GameVersionData must exist in a Resources folder. If it does not, the `as` cast
			// yields null and reading its version throws.
			GameVersionData gameVersions = Resources.Load("GameVersionData", typeof(GameVersionData)) as GameVersionData;
			StreamingAssetsVersion = gameVersions.streamingAssetsVersion;
		}

		private void Start()
		{
			// vRAM en Mega
			int vRAM = SystemInfo.graphicsMemorySize;
			int systemMemory = SystemInfo.systemMemorySize;
			int maxTextureSize = SystemInfo.maxTextureSize;

			// Without ETC2 support the thresholds are tripled (98 becomes 294, 50 becomes 150),
			// making HDR harder to reach.
			if(!SystemInfo.SupportsTextureFormat(TextureFormat.ETC2_RGBA8))
			{
				vRamMinForHDR *= 3;
				vRamMinForHD *= 3;
			}

			if (!forceQuality)
			{
				// Pixel count decides the first branch. 1280x720 gives 921600, above the
				// threshold, so memory is checked. 800x480 gives 384000 and goes straight to HD.
				int myResult = Screen.width * Screen.height;
				if (myResult > 727040)
				{
					// HDR needs enough graphics memory, and half the system memory must also reach
					// the HDR threshold. For example, 1024 MB of system memory gives 512, enough
					// for 98 but not for 294.
					if (vRAM < vRamMinForHDR)
					{
						SetQuality("HD"); 
					}
					else if (systemMemory * 0.5f < vRamMinForHDR)
					{
						// cas du HTC-ONE POWERVR (512 de RAM etant juste pas la mais force en HDR)
						forceQuality = true;
						SetQuality("HD");
					}
					else
					{
						SetQuality("HDR");
					}
				}
				else
				{
					SetQuality("HD");
				}
			}
			else
			{
				// With forced quality, the inspector value still goes through SetQuality so the
				// platform suffix matches it.
				SetQuality(assetQuality);
			}

			// Runs before Starting, so the cache is emptied before any bundle is requested.
			if (CleanAssetBundlesCache)
				Caching.ClearCache();

			StartCoroutine(Starting());
		}

		/// <summary>
		/// Runs the startup sequence in order. Each local bundle finishes loading before the next
		/// begins, then the splash delay runs, then the first scene loads.
		/// </summary>
		IEnumerator Starting()
		{
			// On mobile or outside the editor, local bundles are forced on, so the flag is only
			// optional in the editor.
			if (Application.isMobilePlatform || (!Application.isEditor))
			{
				if (!bootstrapLoading)
					Utility.LogError("You forgot to set bootstraploading, doing for you!");
				bootstrapLoading = true;
			}

			if (bootstrapLoading)
			{
				// prefabs and scenes have no quality variant. sprites_start loads as
				// sprites_start.hd or sprites_start.hdr depending on the chosen quality.
				yield return StartCoroutine(LoadAssetBundles("prefabs", false));
				yield return StartCoroutine(LoadAssetBundles("scenes", false));
				yield return StartCoroutine(LoadAssetBundles("sprites_start", true));
			}

			yield return new WaitForSeconds(splashscreenDisplayTime);
			LoadLevel("firstloading");
		}

		/// <summary>
		/// Keeps at most one instance: the previous one is destroyed before a replacement is made.
		/// The replacement goes through InstantiatePrefab, which can take the copy from the prefab
		/// bundle.
		/// </summary>
		public void InstantiateRefSpriteManager(GameObject _refSpriteManager)
		{
			if(refSpriteManagerInstantiate)
			{
				Destroy(refSpriteManagerInstance);
				refSpriteManagerInstance = null;
			}
			refSpriteManagerInstance = Singleton<ResourceManager>.Instance.InstantiatePrefab(_refSpriteManager);
			refSpriteManagerInstantiate = true;
		}

		/// <summary>
		/// Collects garbage first so that UnloadUnusedAssets can also release assets that were only
		/// held by collected objects. msg is not read.
		/// </summary>
		public void iOSMemoryWarningReceiver(string msg)
		{
			Debug.Log("Free Memory");
			GC.Collect();
			Resources.UnloadUnusedAssets();
		}

		/// <summary>
		/// Builds a path under streaming assets and waits for the bundle manager to load it with
		/// StreamingAssetsVersion. For example, "sprites_start" with variant and quality HD gives
		/// basePath + "sprites_start.hd". Nothing happens unless bootstrapLoading is set.
		/// </summary>
		public IEnumerator LoadAssetBundles(string name, bool withVariant)
		{
			string abName = basePath + name;
			if (withVariant)
			{
				abName = abName + "." + assetQuality.ToLower();
			}
			if (bootstrapLoading)
			{
				yield return StartCoroutine(AssetBundleManager.downloadAssetBundle(abName, StreamingAssetsVersion));
			}
		}



        /// <summary>
        /// Looks up the record by bundle name and waits for its download. A name not in the list
        /// finishes at once without loading anything.
        /// </summary>
        public IEnumerator LoadAssetBundlesServer(string name)
        {
            MyAssetBundle ab = assetBundles.Find(Item => Item.assetBundleDescriptor.BundleName == name);
            if (ab != null)
            {
                yield return StartCoroutine(AssetBundleManager.downloadAssetBundle(ab.url, ab.assetBundleDescriptor.version));
            }
        }

        /// <summary>
        /// Counterpart of LoadAssetBundlesServer, using the same record URL and version. Unknown
        /// names are ignored.
        /// </summary>
        public void UnloadAssetBundlesServer(string name, bool allObjects)
        {
            MyAssetBundle ab = assetBundles.Find(Item => Item.assetBundleDescriptor.BundleName == name);
            if (ab != null)
            {
                AssetBundleManager.Unload(ab.url, ab.assetBundleDescriptor.version, allObjects);
            }
        }

        /// <summary>
        /// Rebuilds the path exactly as LoadAssetBundles does, so pass the same name and variant
        /// flag. Changing quality between load and unload yields a different path.
        /// </summary>
        public void UnloadAssetBundles(string name, bool withVariant, bool allObjects)
		{
			string abName = basePath + name;
			if (withVariant)
			{
				abName = abName + "." + assetQuality.ToLower();
			}
			AssetBundleManager.Unload(abName, StreamingAssetsVersion, allObjects);
		}

#region Load/Unload Scene
		// *** LEVEL MANAGEMENT
		public static void LoadLevel(string id, LoadSceneMode sceneMode=LoadSceneMode.Single)
		{
			// Static entry point that runs LoadScene on the singleton. It returns before the scene
			// has finished loading.
			Singleton<ResourceManager>.Instance.StartCoroutine(Singleton<ResourceManager>.Instance.LoadScene(id, sceneMode));
		}

		/// <summary>
		/// Waits one frame at a time until the load completes. A null operation ends the coroutine
		/// at once.
		/// </summary>
		public IEnumerator LoadScene(string id, LoadSceneMode sceneMode=LoadSceneMode.Single)
		{
			AsyncOperation async = SceneManager.LoadSceneAsync(id, sceneMode);

			if(async != null)
			{
				while (!async.isDone)
				{
                    yield return null;
				}
			}
		}

		/// <summary>
		/// Expects id to name a loaded scene, since the returned operation is used without a null
		/// check.
		/// </summary>
		public IEnumerator UnloadScene(string id)
		{
			AsyncOperation asyncUnloading = SceneManager.UnloadSceneAsync(id);
			while (!asyncUnloading.isDone)
			{
				yield return null;
			}
		}
#endregion
		// *** GENERAL MANAGEMENT
		public void OnApplicationQuit()
		{
			// Releases every bundle the manager holds when the application exits.
			AssetBundleManager.UnloadAll();
		}

		/// <summary>
		/// Tries each source in turn and stops at the first hit: the sprite reference manager, then
		/// a character or weapon bundle chosen by id, then the shared "sprites" record, then local
		/// sprites_start. If none has the sprite, it logs and returns null.
		/// </summary>
		public Sprite GetSprite(string name)
		{
			Sprite sprite = null;

			// The reference manager is consulted once the principale scene is loaded, or at any
			// time when local bundles are off.
			if(SceneManager.GetSceneByName("principale").isLoaded)
			{
#region CharactersIcons
				sprite = Singleton<SpriteRefManager>.Instance.GetSprite(name);
#endregion
			}
			else if (!bootstrapLoading)
			{
				sprite = Singleton<SpriteRefManager>.Instance.GetSprite(name);
			}
			
			// If Sprite still not find, check assets bundles
			if (sprite == null)
			{
				// The id is the text after the last underscore. "character_icon_12" gives 12, and
				// because it contains "_icon" the bundle searched is that character's asset_bundle
				// + "_icon". Convert.ToInt32 throws when that tail is not a number.
				if (name.Contains("character"))
				{
					string targetCharacter_id = name.Substring(name.LastIndexOf("_") + 1);
					int ID_OF_OBJECT = System.Convert.ToInt32(targetCharacter_id);
					CharacterManager.Character character = Singleton<CharacterManager>.Instance.characters.Find(item => item.merc_id == ID_OF_OBJECT);
					if (character != null)
					{
						// "_icon" is tested before "_cut", so a name containing both uses the icon
						// bundle. With neither, the bare asset_bundle name is used.
						string abSuffix = string.Empty;
						if (name.Contains("_icon"))
						{
							abSuffix = "_icon";
						}
						else if (name.Contains("_cut"))
						{
							abSuffix = "_cut";
						}

						MyAssetBundle ab = assetBundles.Find(item => item.assetBundleDescriptor.BundleName == character.asset_bundle + abSuffix);
						if (ab != null)
						{
							// Only reads a bundle the manager already holds. A null result leaves
							// sprite null so the later sources are tried.
							AssetBundle getSprite = AssetBundleManager.getAssetBundle(ab.url, ab.assetBundleDescriptor.version);
							if (getSprite != null)
							{
								sprite = getSprite.LoadAsset<Sprite>(name);
							}
						}
					}
				}
				else if (name.Contains("weapon"))
				{
					// Same scheme as characters, matched on weapon_id and weapon.asset_bundle.
					string targetWeapon_id = name.Substring(name.LastIndexOf("_") + 1);
					int ID_OF_OBJECT = System.Convert.ToInt32(targetWeapon_id);
					WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find(item => item.weapon_id == ID_OF_OBJECT);
					if (weapon != null)
					{
						string abSuffix = string.Empty;
						if (name.Contains("_icon"))
						{
							abSuffix = "_icon";
						}
						else if (name.Contains("_cut"))
						{
							abSuffix = "_cut";
						}

						MyAssetBundle ab = assetBundles.Find(item => item.assetBundleDescriptor.BundleName == weapon.asset_bundle + abSuffix);
						if (ab != null)
						{
							AssetBundle getSprite = AssetBundleManager.getAssetBundle(ab.url, ab.assetBundleDescriptor.version);
							if (getSprite != null)
							{
								sprite = getSprite.LoadAsset<Sprite>(name);
							}
						}
					}
				}
			}

			// Shared bundles are tried only with local loading on. The server record named
			// "sprites" is tried first, then the local quality variant of sprites_start.
			if(sprite == null && bootstrapLoading)
			{
				ResourceManager.MyAssetBundle ab = Singleton<ResourceManager>.Instance.assetBundles.Find(Item => Item.assetBundleDescriptor.BundleName == "sprites");
				AssetBundle a = null;
				if (ab != null)
				{
					a = AssetBundleManager.getAssetBundle(ab.url, ab.assetBundleDescriptor.version);
				}

				if (a != null)
				{
					sprite = a.LoadAsset<Sprite>(name);
				}

				if (sprite == null)
				{
					// Same path LoadAssetBundles builds for sprites_start with its variant flag,
					// so a quality change after startup looks in a different file.
					a = AssetBundleManager.getAssetBundle(basePath + "sprites_start." + assetQuality.ToLower(), StreamingAssetsVersion);
					if (a != null)
					{
						sprite = a.LoadAsset<Sprite>(name);
					}
				}
			}

			if (sprite == null)
			{
				Utility.LogError("Sprite not found " + name);
			}

			return sprite;
		}

		/// <summary>
		/// "HD" sets assetQuality to "HD" and the platform suffix to "_Android_HD". Variant bundle
		/// paths read assetQuality when they are built, so call this before loading them.
		/// </summary>
		public void SetQuality(string suffix)
		{
			assetQuality = suffix;
			plateformeQualityVersion = "_Android_";
			plateformeQualityVersion += assetQuality;
		}

		/// <summary>
		/// Each dequeued Callback_load receives this method as its completion callback, so a step
		/// starts only after the previous one reports. On success with an empty queue, it resets
		/// the state, hides the loading sprite, unlocks the menu and reports true. On failure, it
		/// reports false and drops the remaining steps.
		/// </summary>
		private void NextStepCheckServerFiles(bool isDone)
		{
			if(cbkProgressOneStep != null)
			{
				cbkProgressOneStep();
			}
			if (isDone)
			{
				if (functionQueue.Count > 0)
				{
					Callback_load enqueueFunc = (Callback_load)functionQueue.Dequeue();
					enqueueFunc(NextStepCheckServerFiles);
				}
				else
				{
					stepCheckServerFiles = 0;
					Singleton<MenuManager>.Instance.HideLoadingSprite();
					Singleton<MenuManager>.Instance.UnlockMenu();
					functionQueueLoadIsStarted = false;
					if (checkServerFilesCbk != null)
						checkServerFilesCbk(isDone);
				}
			}
			else
			{
				Singleton<MenuManager>.Instance.HideLoadingSprite();
				Singleton<MenuManager>.Instance.UnlockMenu();
				if (checkServerFilesCbk != null)
					checkServerFilesCbk(isDone);
				StopLoadFunctionQueue();
			}
		}

		/// <summary>
		/// Duplicates are detected by delegate equality, so the same method on the same target
		/// waits in the queue only once. After it is dequeued, it can be added again.
		/// </summary>
		public void AddLoadFunctionToQueue(Callback_load func)
		{
			if(!functionQueue.Contains(func))
			{
				functionQueue.Enqueue(func);
			}
		}

		/// <summary>
		/// Shows the loading sprite and returns how many steps are pending. If a pass is already
		/// running, the new callback is not stored and the running pass simply continues with any
		/// steps added since.
		/// </summary>
		public int StartLoadFunctionQueue(Callback_OperationDone _checkServerFilesCbk = null)
		{
			Singleton<MenuManager>.Instance.ShowLoadingSprite();
			stepCheckServerFiles = functionQueue.Count;
			if(!functionQueueLoadIsStarted)
			{
				functionQueueLoadIsStarted = true;
				checkServerFilesCbk = _checkServerFilesCbk;
				NextStepCheckServerFiles(true);
			}
			return stepCheckServerFiles;
		}

		/// <summary>
		/// Drops pending steps and clears the started flag, so a later StartLoadFunctionQueue
		/// begins a new pass.
		/// </summary>
		public void StopLoadFunctionQueue()
		{
			functionQueue.Clear();
			functionQueueLoadIsStarted = false;
			stepCheckServerFiles = 0;
			Singleton<MenuManager>.Instance.HideLoadingSprite();
		}

		/// <summary>
		/// Checks the asset bundles and reload the current scene if necessary
		/// </summary>
		/// <param name="cbk">Cbk.</param>
		public void CheckAssetBundles(Callback_OperationDone cbk = null)
		{
			// Compares server bundle versions with the local records and, on any change, shows a
			// popup whose only action reloads.
			GameVersionData gameVersions = Resources.Load("GameVersionData", typeof(GameVersionData)) as GameVersionData;

			// The key is the fixed prefix plus the server version from GameVersionData; version 5
			// reads "AssetBundlesVersion_5".
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue("AssetBundlesVersion_" + gameVersions.xtralifeVersion)
			.Catch(
				(System.Exception ex) =>
				{
					CotcSdk.CotcException result1 = (CotcSdk.CotcException)ex;
					Utility.LogError("Failed : " + result1.ErrorCode + " (" + result1.HttpStatusCode + ")");
					
					// A failed lookup reports true, so the caller carries on with the bundles it
					// already has.
					if (cbk != null)
						cbk(true);
				})
			.Done(
				(CotcSdk.Bundle result) =>
				{
					List<MyAssetBundleDescriptor> assetBundleDescriptors = JsonMapper.ToObject<List<MyAssetBundleDescriptor>>(result["result"]["AssetBundlesVersion_" + gameVersions.xtralifeVersion].ToJson());

					if (bootstrapLoading == false)
					{
						// Without local loading, descriptors flagged useVersionSuffix are removed
						// one at a time. Once none match, Find yields a default descriptor that
						// Remove does not find, which ends the loop.
						while (assetBundleDescriptors.Remove(assetBundleDescriptors.Find(Item => Item.useVersionSuffix == true)))
						{
						}
					}

					// A refresh is needed if any server descriptor is missing locally or has a
					// different version. Local records absent from the server list do not count.
					bool needRefresh = false;
					foreach(ResourceManager.MyAssetBundleDescriptor assetBundleDescriptor in assetBundleDescriptors )
					{
						ResourceManager.MyAssetBundle ab = assetBundles.Find(Item => Item.assetBundleDescriptor.BundleName == assetBundleDescriptor.BundleName);
						if(ab != null)
						{
							if(ab.assetBundleDescriptor.version == assetBundleDescriptor.version)
							{
								continue;
							}
						}

						needRefresh=true;
					}

					if(needRefresh == true)
					{
						// Only the OK button is shown and the close button is hidden, so the only
						// way on is through ForceReload. The caller is told false.
						PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
						popup.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Game_Asset_Update_Title");
						popup.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Game_Asset_Update_Body");
						popup.buttonRight.gameObject.SetActive(false);
						popup.buttonLeft.gameObject.SetActive(true);
						popup.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_OK");
						popup.closeButton.gameObject.SetActive(false);
						popup.SetCallbackLeft(new Callback(ForceReload));
						Singleton<MenuManager>.Instance.ShowPopup(popup);
						
						if (cbk != null)
							cbk(false);
					}
					else
					{
						if (cbk != null)
							cbk(true);
					}
				});
		}

		public void ForceReload()
		{
			StartCoroutine(ReloadAssetBundles());
		}

		/// <summary>
		/// Hides the UI and shows CheckFileMenu, then waits frame by frame until that menu is
		/// current and open before unloading the tutorial and principale scenes. The scene unloads
		/// are started but not awaited. The general popup is unregistered around the menu switch
		/// and registered again at the end.
		/// </summary>
		private IEnumerator ReloadAssetBundles()
		{
			Singleton<MenuManager>.Instance.HidePopup();
			Singleton<MenuManager>.Instance.HideFooter();
			Singleton<MenuManager>.Instance.HideHeader();
			Menu popup = Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			Singleton<MenuManager>.Instance.UnRegisterMenu();
			string showMenu = typeof(CheckFileMenu).Name;
			Singleton<MenuManager>.Instance.ShowMenu(showMenu);
			bool readyToUpdate = false;
			do
			{
				yield return null;
				// All three conditions must hold in the same frame: a current menu exists, it is
				// CheckFileMenu, and it is open.
				if (Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID == showMenu && Singleton<MenuManager>.Instance.CurrentMenu.IsOpen)
				{
					readyToUpdate = true;
				}
			}
			while (readyToUpdate == false);


			if(SceneManager.GetSceneByName("Page_TUTORIAL_PICK_STARTER").isLoaded)
			{
				SceneManager.UnloadSceneAsync("Page_TUTORIAL_PICK_STARTER");
			}

			if (SceneManager.GetSceneByName("principale").isLoaded)
			{
				SceneManager.UnloadSceneAsync("principale");
			}

			Singleton<MenuManager>.Instance.RegisterMenu(popup);
			// Throws if the menu manager has no Main Camera child carrying the blur component.
			Singleton<MenuManager>.Instance.transform.Find("Main Camera").GetComponent<UnityStandardAssets.ImageEffects.BlurOptimized>().enabled = false;
		}

		/// <summary>
		/// Loads the asset bundle
		/// </summary>
		/// <param name="cbk">Cbk.</param>
		public void LoadAssetBundles(Callback_OperationDone cbk)
		{
			// Makes any running scheduleDownload stop at its next check, since the record list it
			// iterates is changed further down.
			stopScheduleDownload = true;
			GameVersionData gameVersions = Resources.Load("GameVersionData", typeof(GameVersionData)) as GameVersionData;

			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue("AssetBundlesVersion_" + gameVersions.xtralifeVersion)
			.Catch(
				(System.Exception ex) =>
				{
					CotcSdk.CotcException result1 = (CotcSdk.CotcException)ex;
					Utility.LogError("Failed : " + result1.ErrorCode + " (" + result1.HttpStatusCode + ")AssetBundlesVersion_" + gameVersions.xtralifeVersion);

					if (cbk != null)
						cbk(false);
				})
			.Done(
				(CotcSdk.Bundle result) =>
			{
				List<MyAssetBundleDescriptor> assetBundleDescriptors;
				try
				{
					// A parse failure reports false and returns before the record list is touched.
					assetBundleDescriptors = JsonMapper.ToObject<List<MyAssetBundleDescriptor>>(result["result"]["AssetBundlesVersion_" + gameVersions.xtralifeVersion].ToJson());
				}
				catch (Exception e)
				{
					Utility.LogError("Error " + e.Message);
					if (cbk != null)
						cbk(false);
					return;
				}

				if (bootstrapLoading == false)
				{
					while (assetBundleDescriptors.Remove(assetBundleDescriptors.Find(Item => Item.useVersionSuffix == true)))
					{
					}
				}

				// Starts at the descriptor count. It drops by one for each descriptor already
				// loaded at the same version, and by one for each URL lookup that ends in success
				// or rejection.
				nbFilesToDownload = assetBundleDescriptors.Count;
				// An empty list reports true at once without touching the load queue.
				if (nbFilesToDownload == 0)
				{
                    Debug.LogWarning("Aucun fichier AssetBundle trouvé");
					if (cbk != null)
						cbk(true);
					return;
				}
				string platform = string.Empty, plateformeQualityVersion = string.Empty, buildNumber = string.Empty;

				// Only the platform part is fixed here. GetAssetBundleURL adds quality and version
				// per descriptor.
				platform += "_Android";
				foreach(ResourceManager.MyAssetBundleDescriptor assetBundleDescriptor in assetBundleDescriptors )
				{
					MyAssetBundle result_mAssetBundle = assetBundles.Find(Item => Item.assetBundleDescriptor.BundleName == assetBundleDescriptor.BundleName);
					if(result_mAssetBundle != null)
					{
						// Same version and still held by the bundle manager: counted as done and
						// kept, with no new lookup. Any other existing record is unloaded with its
						// objects and removed, so a fresh record replaces it.
						if(result_mAssetBundle.assetBundleDescriptor.version == assetBundleDescriptor.version)
						{
							AssetBundle a = AssetBundleManager.getAssetBundle(result_mAssetBundle.url, result_mAssetBundle.assetBundleDescriptor.version);
							if(a != null)
							{
								Singleton<ResourceManager>.Instance.nbFilesToDownload--;
								if (Singleton<ResourceManager>.Instance.nbFilesToDownload == 0)
								{
									Singleton<ResourceManager>.Instance.NextStepCheckServerFiles(true);
									break;
								}
								continue;
							}
						}

						AssetBundleManager.Unload(result_mAssetBundle.url, result_mAssetBundle.assetBundleDescriptor.version, true);
						assetBundles.Remove(result_mAssetBundle);
					}

					GetAssetBundleURL(assetBundleDescriptor, platform, buildNumber, plateformeQualityVersion, gameVersions.xtralifeVersion);
				}
			},
			(rejected) =>
			{
				CotcSdk.CotcException result = (CotcSdk.CotcException)rejected;
				Utility.LogError("Failed : " + result.ErrorCode + " (" + result.HttpStatusCode + ")AssetBundlesVersion_" + gameVersions.xtralifeVersion);

				//Fabric
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get AssetBundlesVersion", result.Message, result.StackTrace);
			});
		}

		/// <summary>
		/// Adds a record to the list at once, then asks cloud storage for its URL under a composite
		/// key. The incoming buildNumber and plateformeQualityVersion arguments are overwritten,
		/// not read.
		/// </summary>
		private void GetAssetBundleURL(ResourceManager.MyAssetBundleDescriptor assetBundleDescriptor, string plateforme, string buildNumber, string plateformeQualityVersion, int xtralifeVersion)
		{
			if (assetBundleDescriptor.variant)
			{
				plateformeQualityVersion = plateforme + "_" + Singleton<ResourceManager>.Instance.assetQuality;
			}
			else
			{
				plateformeQualityVersion = plateforme;
			}
			if (assetBundleDescriptor.useVersionSuffix)
			{
				buildNumber = "_" + xtralifeVersion;
			}
			else
			{
				buildNumber = string.Empty;
			}

			// "heroes" with variant, quality HD and version suffix at version 7 gives
			// "heroes_Android_HD_7". With neither flag the key is just "heroes_Android".
			string keyname = assetBundleDescriptor.BundleName + plateformeQualityVersion + buildNumber;

			ResourceManager.MyAssetBundle assetBundle = new ResourceManager.MyAssetBundle();
			assetBundle.assetBundleDescriptor = assetBundleDescriptor;
			// The record exists with a null url until one of the callbacks assigns it.
			assetBundles.Add(assetBundle);

			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(keyname)
			.Catch(
				(System.Exception ex) =>
				{
					CotcSdk.CotcException result1 = (CotcSdk.CotcException)ex;
					Utility.LogError("Failed Catch : " + result1.ErrorCode + " (" + result1.HttpStatusCode + ")" + keyname);
					assetBundle.assignAssetBundle("NOT_FOUND");
				})
			.Done(
				(CotcSdk.Bundle resultBundleUrl) =>
			{
				// The last lookup to finish, in whatever order they complete, advances the load
				// queue.
				string assetBundleURL = (string)resultBundleUrl["result"][keyname];
				assetBundle.assignAssetBundle(assetBundleURL);

				Singleton<ResourceManager>.Instance.nbFilesToDownload--;
				if (Singleton<ResourceManager>.Instance.nbFilesToDownload == 0)
				{
					Singleton<ResourceManager>.Instance.NextStepCheckServerFiles(true);
				}
			},
			(rejected) =>
			{
				// A rejection marks the record NOT_FOUND and still counts down, so the queue can
				// advance, before the exception is rethrown.
				CotcSdk.CotcException result = (CotcSdk.CotcException)rejected;
				Utility.LogError("Failed Rejected: " + result.ErrorCode + " (" + result.HttpStatusCode + ")" + keyname);

				Singleton<ResourceManager>.Instance.nbFilesToDownload--;
				assetBundle.assignAssetBundle("NOT_FOUND");

				if (Singleton<ResourceManager>.Instance.nbFilesToDownload == 0)
				{
					Singleton<ResourceManager>.Instance.NextStepCheckServerFiles(true);
				}


				//Fabric
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get AssetBundle URL " + keyname, result.Message, result.StackTrace);

				throw result;
			});

		}

		/// <summary>
		/// Nouveau système avec une queue des téléchargement séquentiel
		/// </summary>
		/// <param name="cbk">Cbk.</param>
		IEnumerator scheduleDownloadFirstAB = null;
		/// <summary>
		/// One coroutine handle per download mode, kept so that restarting a mode stops its
		/// previous run first.
		/// </summary>
		IEnumerator scheduleDownloadNextAB = null;
		IEnumerator scheduleDownloadAllAB = null;
		/// <summary>
		/// Checked by scheduleDownload before and after each bundle. LoadAssetBundles sets it, and
		/// each new schedule clears it.
		/// </summary>
		bool stopScheduleDownload = false;
		/// <summary>
		/// Starts background download of starter bundles and reports true at once, before any
		/// download finishes. Progress can be polled with checkAllAssetBundlesIsLoaded.
		/// </summary>
		public void loadFirstAssetBundles(Callback_OperationDone cbk)
		{
			if(scheduleDownloadFirstAB != null)
			{
				StopCoroutine(scheduleDownloadFirstAB);
			}
			scheduleDownloadFirstAB = scheduleDownload(false, true);
			StartCoroutine(scheduleDownloadFirstAB);

			if(cbk != null)
				cbk(true);
		}

		/// <summary>
		/// Same as loadFirstAssetBundles, but for bundles not flagged as starters.
		/// </summary>
		public void loadNextAssetBundles(Callback_OperationDone cbk)
		{
			if(scheduleDownloadNextAB != null)
			{
				StopCoroutine(scheduleDownloadNextAB);
			}
			scheduleDownloadNextAB = scheduleDownload(false, false);
			StartCoroutine(scheduleDownloadNextAB);

			if(cbk != null)
				cbk(true);
		}

		/// <summary>
		/// Downloads every record regardless of the starter flag, and also reports true at once.
		/// </summary>
		public void loadAllAssetBundles(Callback_OperationDone cbk)
		{
			if(scheduleDownloadAllAB != null)
			{
				StopCoroutine(scheduleDownloadAllAB);
			}
			scheduleDownloadAllAB = scheduleDownload(true);
			StartCoroutine(scheduleDownloadAllAB);

			if(cbk != null)
				cbk(true);
		}

		/// <summary>
		/// Downloads one bundle at a time in list order. Records whose URL contains NOT_FOUND are
		/// skipped, and so are records whose isStarter differs, unless loadAll. Because every run
		/// clears the shared stop flag, starting any mode lets all running modes continue.
		/// </summary>
		private IEnumerator scheduleDownload(bool loadAll = true, bool isStarter = false)
		{
			stopScheduleDownload = false;
			foreach(MyAssetBundle ab in assetBundles)
			{
				if(stopScheduleDownload)
					break;
				
				if(loadAll)
				{
					if (!ab.url.Contains("NOT_FOUND"))
					{
						Debug.Log("Start Download " + ab.assetBundleDescriptor.BundleName);
						yield return StartCoroutine(AssetBundleManager.downloadAssetBundle(ab.url, ab.assetBundleDescriptor.version));
					}
				}
				else
				{
					if (!ab.url.Contains("NOT_FOUND"))
					{
						if(ab.assetBundleDescriptor.isStarter == isStarter)
						{
							Debug.Log("Start Download " + ab.assetBundleDescriptor.BundleName);
							yield return StartCoroutine(AssetBundleManager.downloadAssetBundle(ab.url, ab.assetBundleDescriptor.version));
						}
					}
				}

				if(stopScheduleDownload)
					break;
			}
		}

		/// <summary>
		/// Unknown names give false. A NOT_FOUND record counts as loaded, so waiting on a bundle
		/// the server lacks still ends.
		/// </summary>
		public bool checkAssetBundleIsLoaded(string name)
		{
			bool isLoaded = false;
			MyAssetBundle result_mAssetBundle = assetBundles.Find(Item => Item.assetBundleDescriptor.BundleName == name);
			if(result_mAssetBundle != null)
			{
				// Any other URL needs the bundle manager to hold the bundle for it to count as
				// loaded.
				if(result_mAssetBundle.url != "NOT_FOUND")
				{
					AssetBundle ab = AssetBundleManager.getAssetBundle(result_mAssetBundle.url, result_mAssetBundle.assetBundleDescriptor.version);
					if(ab != null)
						isLoaded = true;
				}
				else
				{
					isLoaded = true;
				}
			}
			return isLoaded;
		}

		/// <summary>
		/// Counts the in-scope records, skipping NOT_FOUND ones. A bundle counts as loaded when it
		/// has a reference, a bundle and error 0. For example, three starters with one loaded, one
		/// failed without a bundle and one pending give nbTotal 3, nbLoaded 1, nbError 1 and a
		/// result of false.
		/// </summary>
		public bool checkAllAssetBundlesIsLoaded(bool all, bool isStarter, out int nbLoaded, out int nbTotal, out int nbError)
		{
			bool isAllLoaded = true;
			nbLoaded = 0;
			nbTotal = 0;
			nbError = 0;
			AssetBundleManager.AssetBundleRef abref = null;
			foreach(MyAssetBundle ab in assetBundles)
			{
				if(all)
				{
					if (ab.url != "NOT_FOUND")
					{
						nbTotal++;
						abref = AssetBundleManager.getAssetBundleRef(ab.url, ab.assetBundleDescriptor.version);
						// A missing bundle makes the result false, and also counts as an error if
						// its reference reports one. A present bundle with an error counts only as
						// an error and does not make the result false.
						if (abref == null || abref.assetBundle == null)
						{
							isAllLoaded = false;
							if (abref != null && abref.error > 0)
							{
								nbError++;
							}
						}
						else if(abref.error == 0)
						{
							nbLoaded++;
						}
						else
						{
							nbError++;
						}
					}
				}
				else if(ab.assetBundleDescriptor.isStarter == isStarter)
				{
					if (ab.url != "NOT_FOUND")
					{
						nbTotal++;
						abref = AssetBundleManager.getAssetBundleRef(ab.url, ab.assetBundleDescriptor.version);
						if (abref == null || abref.assetBundle == null)
						{
							isAllLoaded = false;
							if (abref != null && abref.error > 0)
							{
								nbError++;
							}
						}
						else if(abref.error == 0)
						{
							nbLoaded++;
						}
						else
						{
							nbError++;
						}
					}
				}
			}
			
			return isAllLoaded;
		}

		/// <summary>
		/// Reads only from the local prefabs bundle, and returns null when that bundle is not held.
		/// </summary>
		public GameObject GetPrefab(string prefabName)
		{
			AssetBundle a = AssetBundleManager.getAssetBundle(basePath + "prefabs", StreamingAssetsVersion);
			if (a != null)
			{
				return a.LoadAsset<GameObject>(prefabName);
			}
			else
			{
				// On renvoit null pour continuer le chargement directement depuis "/Resources"
				return null;
			}

		}

		/// <summary>
		/// With local loading on, a prefab of the same name in the bundle replaces the given one.
		/// If the bundle lacks it, or local loading is off, the given prefab is copied.
		/// </summary>
		public GameObject InstantiatePrefab(GameObject prefab)
		{
			if (bootstrapLoading)
			{
				GameObject bundlePrefab = GetPrefab(prefab.name);
				return Instantiate(bundlePrefab != null ? bundlePrefab : prefab);
			}
			else
			{
				return Instantiate(prefab);
			}
		}

		/// <summary>
		/// Compares the server locales version with the one stored in player preferences. If they
		/// match, cached data is reused. If they differ, the full locales are downloaded and
		/// parsed.
		/// </summary>
		public void loadLocalization(Callback_OperationDone cbk)
		{
			string google_version = "0";
			string last_google_version = PlayerPrefs.GetString("locales_version", "0");

			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.LOCALES_VERSION)
			.Catch(
				(System.Exception ex) =>
				{
					CotcSdk.CotcException result1 = (CotcSdk.CotcException)ex;
					Utility.LogError("Failed : " + result1.ErrorCode + " (" + result1.HttpStatusCode + ")");
					if (cbk != null)
						cbk(false);
				})
			.Done(result =>
				  {
						google_version = (string)result["result"][CotCGameKeysStorage.LOCALES_VERSION];
						// A server value of "0" is treated as misconfiguration and reports false.
						if (google_version == "0")
						{
							Utility.LogError("Error on server configuration locales_version");
							if (cbk != null)
								cbk(false);
							return;
						}

						if (last_google_version == google_version)
						{
							// When some menu other than CheckFileMenu is current, nothing is
							// reloaded. With no current menu, or inside CheckFileMenu, the cache
							// is parsed again.
							if (Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID != typeof(CheckFileMenu).Name)
							{
								if (cbk != null)
									cbk(true);
								return;
							}

							string I2SourceJson = PlayerPrefs.GetString("I2Source_" + I2.Loc.LocalizationManager.GlobalSources[0], string.Empty);
							if (!string.IsNullOrEmpty(I2SourceJson))
							{
								// cbk is called right after the job starts, not when parsing ends.
								// The job's own callback field is not set.
								JsonParseThread job = new JsonParseThread();
								job.locJSONData = I2SourceJson;
								StartCoroutine(job.WaitFor(0.5f));
								if (cbk != null)
									cbk(true);
							}
							else
							{
								// With the stored version removed, the recursive call compares "0"
								// with a server version that is never "0". It therefore takes the
								// download branch.
								PlayerPrefs.DeleteKey("locales_version");
								loadLocalization(cbk);
							}
						}
						else
						{
							Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.LOCALES)
							.Catch(
								(System.Exception ex) =>
								{
									CotcSdk.CotcException result1 = (CotcSdk.CotcException)ex;
									Utility.LogError("Failed to login: " + result1.ErrorCode + " (" + result1.HttpStatusCode + ")");
									if (cbk != null)
										cbk(false);
								})
							.Done(
								(CotcSdk.Bundle resultLocales) =>
								{
									JsonParseThread job = new JsonParseThread();
									job.locJSONObject = resultLocales["result"][CotCGameKeysStorage.LOCALES];
									StartCoroutine(job.WaitFor(0.5f));
									if (cbk != null)
										cbk(true);
								});
						}
					});
		}

		/// <summary>
		/// Parses locale data and imports it into the localization sources. The caller sets either
		/// cached text in locJSONData or server data in locJSONObject before starting.
		/// </summary>
		class JsonParseThread : ThreadedJob
		{
			public CotcSdk.Bundle locJSONObject = null;
			public string locJSONData = string.Empty;
			public Callback_OperationDone cbk = null;
			protected override bool Update()
			{
				// Cached text, when set, is parsed and replaces the object.
				if (locJSONData != string.Empty)
				{
					locJSONObject = CotcSdk.Bundle.FromJson(locJSONData);
				}
				IsDone = true;
				int currentVersion = int.Parse((string)locJSONObject["script_version"]);
				// Data from a script version older than the localization manager requires is not
				// imported, and the existing sources are left as they were.
				if (currentVersion >= I2.Loc.LocalizationManager.GetRequiredWebServiceVersion())
				{
					if (I2.Loc.LocalizationManager.Sources.Count > 0)
					{
						I2.Loc.LocalizationManager.Sources[0].ClearAllData();
					}

					// The first sheet replaces the source data and every later sheet merges into
					// it, so sheets A, B, C run as Replace, Merge, Merge.
					I2.Loc.eSpreadsheetUpdateMode mode = I2.Loc.eSpreadsheetUpdateMode.Replace;
					foreach (KeyValuePair<string, CotcSdk.Bundle> sheet in locJSONObject["spreadsheet"].AsDictionary())
					{
						I2.Loc.LocalizationManager.Sources[0].Import_CSV(sheet.Key, (string)sheet.Value, mode, ',');
						if (mode == I2.Loc.eSpreadsheetUpdateMode.Replace)
							mode = I2.Loc.eSpreadsheetUpdateMode.Merge;
					}
				}

				return base.Update();
			}

			/// <summary>
			/// Stores the data's version, relocalizes everything, and caches the whole object as
			/// JSON.
			/// </summary>
			protected override void OnFinished()
			{
				CotcSdk.Bundle result = locJSONObject;

				if (cbk != null)
				{
					if (result != null)
					{
						cbk(true);
					}
					else
					{
						cbk(false);
					}
				}

				// loadLocalization compares this stored version with the server's to decide
				// between reusing the cache and downloading.
				string googleVersion = (string)result["version"];
				PlayerPrefs.SetString("locales_version", googleVersion);
				PlayerPrefs.Save();

				int currentVersion = int.Parse((string)result["script_version"]);
				if (currentVersion < I2.Loc.LocalizationManager.GetRequiredWebServiceVersion())
				{
					Utility.LogError("The current Google WebService is not supported.\nPlease, delete the WebService from the Google Drive and Install the latest version.");
					if (cbk != null)
						cbk(false);
				}
				I2.Loc.LocalizationManager.LocalizeAll();

				// Same key that loadLocalization reads back on a later run with an unchanged
				// version.
				PlayerPrefs.SetString("I2Source_" + I2.Loc.LocalizationManager.GlobalSources[0], locJSONObject.ToJson());
				PlayerPrefs.Save();
				base.OnFinished();
			}
		}
	}
}
