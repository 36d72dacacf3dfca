// The scenes that Unity would load from files, built here from the game's classes: what each scene
// holds and the Inspector wiring the game's code expects of them (DESIGN.md, "Scenes").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using BraneBex;

namespace GameHost
{
	public static class Scenes
	{
		static readonly Assembly game = typeof(MenuManager).Assembly;

		// Menus that live in firstloading (NavigationManager registers them); the other menus that no
		// scene of their own backs live in principale (ScenePrincipaleInit registers them).
		static readonly string[] firstloadingMenus = { "Login", "StartMenu", "CheckFileMenu", "PopupGeneral", "PopupLegals" };

		public static void Register()
		{
			SceneManager.sceneContents["bootstrap"] = new[] { typeof(ResourceManager).FullName };
			// The managers: every singleton that is not a menu (MenuManager and NavigationManager among them,
			// ResourceManager being bootstrap's), the EventSystem that MenuManager finds by name, the
			// Facebook sign-in that AccountMenu finds and the in-app purchase plugin that BuyDiamonds finds.
			SceneManager.sceneContents["firstloading"] = game.GetTypes()
				.Where(t => !t.IsAbstract && !t.IsGenericType && IsSingleton(t) && !typeof(Menu).IsAssignableFrom(t) && t != typeof(ResourceManager))
				.OrderBy(t => t == typeof(GameManager) ? 0 : t == typeof(MenuManager) ? 1 : 2).ThenBy(t => t.Name)
				.Select(t => t.FullName).Append(typeof(UnityEngine.EventSystems.EventSystem).FullName)
				.Append(typeof(CotcSdk.FacebookIntegration.CotcFacebookIntegration).FullName)
				.Append(typeof(CotcSdk.InappPurchase.CotcInappPurchaseGameObject).FullName).ToArray();
			SceneManager.sceneContents["principale"] = new[] { typeof(ScenePrincipaleInit).FullName };
			// The help scene: the help popup and its four pages (HelpMenu.OpenPage opens them by their scene-set names).
			SceneManager.sceneContents[HelpMenu.scene] = new[] { typeof(HelpMenu).FullName }.Concat(HelpPages.Select(p => typeof(PageHelpBehaviour).FullName)).ToArray();
			SceneManager.sceneLoaded += Wire;
			// A field that points at a screen links to the registered one: the scenes leave it unset.
			Serialization.leftUnset = t => typeof(Menu).IsAssignableFrom(t);
			// Rows longer than five: a circle for each of the castle battle run's eight battles, and a circle and
			// replay button (with its icons) for each of the score attack's ten rounds.
			Serialization.slotCount = (type, f) => f.DeclaringType == typeof(CastleBattleMenu) && f.Name == "currentBattleCircleState" ? 8
				: f.DeclaringType == typeof(ScoreAttackMain) && new[] { "currentBattleCircleState", "replayButtons", "replayIcons", "unknowIcons", "exclamIcons" }.Contains(f.Name) ? 10
				// The tower gates' ten gates of a loop: circle, replay button, its icons and the player's figure.
				: f.DeclaringType == typeof(TowerGatesMain) && new[] { "currentBattleCircleState", "replayButtons", "replayIcons", "unknowIcons", "exclamIcons", "animPersoMan", "animPersoWoman" }.Contains(f.Name) ? 10
				// The mercenaries filter's four profession toggles.
				: f.DeclaringType == typeof(PopupCharactersFilter) && f.Name == "filterProfession" ? 4
				// The tower gates fight's six fighters (and their effects): the friend's leader beside the five.
				: type == typeof(TowerGatesFight) && (f.Name == "groupMercenaries" || f.Name == "groupFXMercenaries") ? 6
				: 5;
			// The chat's player card (its leader's icon among its parts) is a prefab of its own.
			Serialization.ownPrefab = f => f.DeclaringType == typeof(ChatNewGui2) && f.Name == "popupInfosPlayer";
		}

		// The help pages' names and the help category (terms "Help/<category>_Title_NN") each one opens.
		static readonly (string page, string category)[] HelpPages =
		{
			("PAGE_HELP_ARENA", "ARENA"), ("PAGE_HELP_QUICK", "QUICK"), ("PAGE_HELP_THINGS", "THINGS_TO_KNOW"), ("PAGE_HELP_TIPS", "TIPS"),
		};

		static bool IsSingleton(Type t)
		{
			for (Type b = t.BaseType; b != null; b = b.BaseType)
				if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Singleton<>)) return true;
			return false;
		}

		static bool SceneBacked(Type t)
		{
			return t.GetField("scene", BindingFlags.Public | BindingFlags.Static) != null;
		}

		static IEnumerable<Type> Menus()
		{
			return game.GetTypes().Where(t => !t.IsAbstract && typeof(Menu).IsAssignableFrom(t) && t != typeof(Menu) && t != typeof(Page) && t != typeof(Popup));
		}

		// What the Inspector wired in each scene.
		static void Wire(Scene scene, LoadSceneMode mode)
		{
			if (scene.name == "bootstrap")
			{
				// The build loads its asset bundles at start.
				UnityEngine.Object.FindObjectOfType<ResourceManager>().bootstrapLoading = true;
			}
			else if (scene.name == "firstloading")
			{
				MenuManager menus = UnityEngine.Object.FindObjectOfType<MenuManager>();
				new GameObject("Main Camera").AddComponent<Camera>().transform.SetParent(menus.transform);
				// The menus firstloading holds (CheckFileMenu among them, which NavigationManager switches on) are not
				// loaded from scenes of their own as well: one CheckFileMenu, not two.
				menus.menuSceneToLoad = Menus().Where(t => SceneBacked(t) && !firstloadingMenus.Contains(t.Name)).Select(t => t.Name).ToArray();
				NavigationManager navigation = UnityEngine.Object.FindObjectOfType<NavigationManager>();
				navigation.gameObject.AddComponent<Animator>();   // the backgrounds' animator, BgTop's parent
				navigation.menusContainer = new[] { Container(navigation.transform, Menus().Where(t => firstloadingMenus.Contains(t.Name))) };
			}
			else if (scene.name == HomeMenu.scene)
			{
				// Its three backgrounds, whose art is missing: blank names.
				UnityEngine.Object.FindObjectOfType<HomeMenu>().BgNameToSwitch = new[] { "", "", "" };
			}
			else if (scene.name == CastleBattleMenu.scene)
			{
				// The opponents' slider: a page for each of the run's eight teams.
				ClampSlider opponents = UnityEngine.Object.FindObjectOfType<CastleBattleMenu>().opponentClampSlider;
				opponents.listContainer.GetChild(7);
				opponents.max = 8;
			}
			else if (scene.name == QuestFightScreen.scene)
			{
				// The quest screen's hints (prefabs whose art is missing): a new quest's start, the tutorial's last
				// step, the loot, the starter and the auto quest.
				UnityEngine.Object.FindObjectOfType<QuestFightScreen>().multiContextualTutorial.prefabObj = new[] { "TUTO_QUEST_START", "TUTO_QUEST_LAST_STEP", "TUTO_QUEST_LOOT", "TUTO_QUEST_STARTER", "TUTO_QUEST_AUTO" };
			}
			else if (scene.name == TowerGatesMain.scene)
			{
				// A team slot for each of the five mercenaries and the friend's leader.
				TowerGatesMain tower = UnityEngine.Object.FindObjectOfType<TowerGatesMain>();
				tower.teamSlot.mercenariesSlots = tower.expectedTeamMercs + tower.expectedFriendTeamMercs;
			}
			else if (scene.name == CharactersListRaidBossSelect.scene)
			{
				// The three raid teams' slot groups, ten slots each.
				CharactersListRaidBossSelect select = UnityEngine.Object.FindObjectOfType<CharactersListRaidBossSelect>();
				select.teamSlots_ContentRoot = new GameObject("teamSlots_ContentRoot").transform;
				select.teamSlots_ContentRoot.SetParent(select.transform);
				for (int i = 0; i < 3; i++)
				{
					Transform group = new GameObject("team_" + i).transform;
					group.SetParent(select.teamSlots_ContentRoot);
					for (int j = 0; j < 10; j++) Part<ButtonCharacterList>(group, "slot_" + j);
				}
			}
			else if (scene.name == AchievementsMenu.scene)
			{
				// The categories it lists (the filter's choices): the catalogue's.
				UnityEngine.Object.FindObjectOfType<AchievementsMenu>().categories = new List<string> { "Quest", "Chest" };
			}
			else if (scene.name == BuyDiamonds.scene)
			{
				// Its pack buttons in the list: six diamond packs, then the two mini-diamond packs.
				BuyDiamonds shop = UnityEngine.Object.FindObjectOfType<BuyDiamonds>();
				shop.buyDiamonds = Enumerable.Range(0, 8).Select(i => Part<ButtonBuyDiamonds>(shop.listContainer, "buyDiamonds_" + i)).ToArray();
			}
			else if (scene.name == PopupConfirmQuest.scene)
			{
				// The no-potion badge is hidden in the popup's prefab: Enter shows it for a no-potion quest only.
				PopupConfirmQuest confirm = UnityEngine.Object.FindObjectOfType<PopupConfirmQuest>();
				confirm.noPotionIcon.SetActive(false);
				// The auto-quest switch: two toggles of one group, off at first, each telling the popup.
				UnityEngine.UI.ToggleGroup autoQuest = confirm.gameObject.AddComponent<UnityEngine.UI.ToggleGroup>();
				confirm.autoQuestModeToggleOff.isOn = true;
				confirm.autoQuestModeToggleOn.group = confirm.autoQuestModeToggleOff.group = autoQuest;
				confirm.autoQuestModeToggleOn.onValueChanged.AddListener(confirm.ActiveAutoQuest);
				confirm.autoQuestModeToggleOff.onValueChanged.AddListener(confirm.InactiveAutoQuest);
			}
			else if (scene.name == "Page_RAID_BOSS_DETAILS")
			{
				// RaidBossDetails (internal): the last damage sits in a row of its own, which the page hides
				// until a first hit.
				Component details = (Component)UnityEngine.Object.FindObjectOfType(game.GetType("BraneBex.RaidBossDetails"));
				GameObject row = new GameObject("lastDamageRow") { placeholder = true };
				row.transform.SetParent(details.transform);
				details.GetType().GetField("lastDamage").SetValue(details, Part<TMPro.TextMeshProUGUI>(row.transform, "lastDamage"));
			}
			else if (scene.name == HelpMenu.scene)
			{
				PageHelpBehaviour[] pages = UnityEngine.Object.FindObjectsOfType<PageHelpBehaviour>().Where(p => p.nameID == typeof(PageHelpBehaviour).Name).ToArray();
				for (int i = 0; i < pages.Length && i < HelpPages.Length; i++)
				{
					pages[i].nameID = HelpPages[i].page;
					pages[i].helpCategory = HelpPages[i].category;
				}
			}
			else if (scene.name == FriendsMenu.scene || scene.name == AlliesPendingRequestList.scene)
			{
				// The allies rows' templates are kept hidden in the scene; the list shows clones of them.
				foreach (FriendsScrollRectAdapter list in UnityEngine.Object.FindObjectsOfType<FriendsScrollRectAdapter>())
					list.adapterParams.prefab.gameObject.SetActive(false);
				FriendsMenu friends = UnityEngine.Object.FindObjectOfType<FriendsMenu>();
				if (friends != null) friends.line_Friend_prefab.SetActive(false);
				AlliesPendingRequestList pending = UnityEngine.Object.FindObjectOfType<AlliesPendingRequestList>();
				if (pending != null) pending.line_Friend_prefab.SetActive(false);
			}
			else if (scene.name == PopupCharactersFilter.scene)
			{
				// Its sort toggles, each named after the sort it picks.
				Transform sorts = UnityEngine.Object.FindObjectOfType<PopupCharactersFilter>().filterProp;
				string[] ids = { "NEW", "LV", "RAR", "ATK", "JOB" };
				for (int i = 0; i < ids.Length; i++) sorts.GetChild(i).name = "TOGGLE_TEXT_" + ids[i];
			}
			else if (scene.name == "principale")
			{
				ScenePrincipaleInit init = UnityEngine.Object.FindObjectOfType<ScenePrincipaleInit>();
				init.menusContainer = new[] { Container(init.transform, Menus().Where(t => !SceneBacked(t) && !firstloadingMenus.Contains(t.Name))) };
				// The header and footer stay on screen over the game's pages: MenuManager's current ones.
				MenuManager menus = UnityEngine.Object.FindObjectOfType<MenuManager>();
				Header header = init.GetComponentInChildren<Header>(true);
				Footer footer = init.GetComponentInChildren<Footer>(true);
				header.AlwaysActive = footer.AlwaysActive = true;
				// Shown as MenuManager shows a panel: it enters (fills its texts) and its timers start.
				menus.ShowHeader(header);
				menus.ShowFooter(footer);
				// The lighter currency bar that the featured-weapon chests popup finds by type (it outlives that popup).
				Part<HeaderCurrency>(init, "headerCurrency");
				// The shop's hero and edge pack sliders are of those packs' own kinds.
				BuyPackMenu packs = init.GetComponentInChildren<BuyPackMenu>(true);
				packs.heroFeatSlider = Part<PackHeroGachaSlider>(packs, "heroFeatSlider");
				packs.edgeFeatSlider = Part<PackEdgeGachaSlider>(packs, "edgeFeatSlider");
				// The quest result pages show and hide the frame of each loot slot, level-up badge and event drop icon, not the page.
				foreach (QuestResultPageDrop drop in init.GetComponentsInChildren<QuestResultPageDrop>(true))
					foreach (Component part in drop.weaponsLoot.Cast<Component>().Concat(drop.levelUpMercs).Append(drop.iconQuestDropMerc).Append(drop.iconQuestDropWeapon))
					{
						GameObject frame = new GameObject(part.name + "Frame") { placeholder = true };
						frame.transform.SetParent(drop.transform);
						part.transform.SetParent(frame.transform);
					}
				// A quest row is a button as a whole: its action is the Button on the row itself, which the chapters show
				// and hide (ChapterItem's transitions). The game instantiates the row's prefab by name from its bundle.
				GameObject questRow = Resources.Load<GameObject>(init.GetComponentInChildren<QuestListingMenu>(true).prefabItemArea.name);
				QuestItem row = questRow.GetComponent<QuestItem>();
				if (row.action.gameObject != questRow)
				{
					UnityEngine.Object.Destroy(row.action.gameObject);
					row.action = questRow.AddComponent<UnityEngine.UI.Button>();
				}
			}
		}

		static T Part<T>(Component owner, string name) where T : Component
		{
			GameObject part = new GameObject(name) { placeholder = true };
			part.transform.SetParent(owner.transform);
			return part.AddComponent<T>();
		}

		// A container of menus, each on its own inactive child (the registering code switches them on).
		static Transform Container(Transform parent, IEnumerable<Type> menus)
		{
			Transform container = new GameObject("Menus").transform;
			container.SetParent(parent);
			foreach (Type type in menus)
			{
				GameObject child = new GameObject(type.Name) { placeholder = true };
				child.SetActive(false);
				child.transform.SetParent(container);
				child.AddComponent(type);
			}
			return container;
		}
	}
}
