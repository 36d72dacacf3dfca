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
			// ResourceManager being bootstrap's), and the EventSystem that MenuManager finds by name.
			SceneManager.sceneContents["firstloading"] = game.GetTypes()
				.Where(t => !t.IsAbstract && !t.IsGenericType && IsSingleton(t) && !typeof(Menu).IsAssignableFrom(t) && t != typeof(ResourceManager))
				.OrderBy(t => t == typeof(GameManager) ? 0 : t == typeof(MenuManager) ? 1 : 2).ThenBy(t => t.Name)
				.Select(t => t.FullName).Append(typeof(UnityEngine.EventSystems.EventSystem).FullName).ToArray();
			SceneManager.sceneContents["principale"] = new[] { typeof(ScenePrincipaleInit).FullName };
			SceneManager.sceneLoaded += Wire;
			// A field that points at a screen links to the registered one: the scenes leave it unset.
			Serialization.leftUnset = t => typeof(Menu).IsAssignableFrom(t);
		}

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
			if (scene.name == "firstloading")
			{
				MenuManager menus = UnityEngine.Object.FindObjectOfType<MenuManager>();
				new GameObject("Main Camera").AddComponent<Camera>().transform.SetParent(menus.transform);
				menus.menuSceneToLoad = Menus().Where(SceneBacked).Select(t => t.Name).ToArray();
				NavigationManager navigation = UnityEngine.Object.FindObjectOfType<NavigationManager>();
				navigation.gameObject.AddComponent<Animator>();   // the backgrounds' animator, BgTop's parent
				navigation.menusContainer = new[] { Container(navigation.transform, Menus().Where(t => firstloadingMenus.Contains(t.Name))) };
			}
			else if (scene.name == HomeMenu.scene)
			{
				// Its three backgrounds, whose art is missing: blank names.
				UnityEngine.Object.FindObjectOfType<HomeMenu>().BgNameToSwitch = new[] { "", "", "" };
			}
			else if (scene.name == "principale")
			{
				ScenePrincipaleInit init = UnityEngine.Object.FindObjectOfType<ScenePrincipaleInit>();
				init.menusContainer = new[] { Container(init.transform, Menus().Where(t => !SceneBacked(t) && !firstloadingMenus.Contains(t.Name))) };
				// The header and footer stay on screen over the game's pages: MenuManager's current ones.
				MenuManager menus = UnityEngine.Object.FindObjectOfType<MenuManager>();
				menus.CurrentHeader = init.GetComponentInChildren<Header>(true);
				menus.CurrentFooter = init.GetComponentInChildren<Footer>(true);
				menus.CurrentHeader.AlwaysActive = menus.CurrentFooter.AlwaysActive = true;
				// The shop's hero and edge pack sliders are of those packs' own kinds.
				BuyPackMenu packs = init.GetComponentInChildren<BuyPackMenu>(true);
				packs.heroFeatSlider = Part<PackHeroGachaSlider>(packs, "heroFeatSlider");
				packs.edgeFeatSlider = Part<PackEdgeGachaSlider>(packs, "edgeFeatSlider");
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
