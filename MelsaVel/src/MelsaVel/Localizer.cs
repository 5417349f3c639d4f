/*
 * Chooses the UI language and swaps the matching XAML string dictionary into the application
 * resources. The language comes from the saved setting or, when that is blank, from the installed
 * system culture. A load failure falls back to English and stores a message that
 * ShowPendingLocaleError displays later through Alert.ShowInMain. Extension helpers bind control
 * text to resource keys by dynamic reference, so swapping the dictionary relabels them, and they
 * fall back to the literal key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel;

public static class Localizer
{
	public static string PendingLocaleErrorMessage { get; private set; }
	public static string PendingLocaleErrorTitle { get; private set; }

	/// <summary>
	/// These tags name the dictionary files and also give the order of the language menu entries.
	/// </summary>
	public static List<string> SupportedLocales = [ "en-US", "vi-VN", "zh-CN","ja-JP", "fr-FR", "de-DE", "ru-RU" ];
	private static List<string> ChineseLocales = [ "zh_TW", "zh-TW", "zh-CN" ];

	/// <summary>
	/// Resolves the locale in stages: a supported saved setting is used as is, an unsupported one
	/// becomes en-US, and a blank one triggers auto-detection.
	/// </summary>
	public static void LoadLocale()
	{
		var locale = MelsaVel.Source.Windows.AppDelegate.AppSetting.Language;
		
		if (String.IsNullOrWhiteSpace(locale))
		{
			var regionInfo = System.Globalization.RegionInfo.CurrentRegion;
			var countryCode = regionInfo.Name;
			var countryName = regionInfo.EnglishName;
			
			// The culture the OS was installed with is used, not the current thread's culture.
			var currentCulture = System.Globalization.CultureInfo.InstalledUICulture;
			var tag = currentCulture.Name;
			var language = currentCulture.TwoLetterISOLanguageName;

			// Chinese wins first: a zh-TW culture or a CN region maps to zh-CN. Then an exact
			// supported tag is taken. Otherwise, for example, fr-CA becomes fr-FR through the
			// language code, and anything else becomes en-US.
			if (ChineseLocales.Contains(tag) || countryCode == "CN" || countryName == "China")
			{
				locale = "zh-CN";
			}
			else if (SupportedLocales.Contains(tag))
			{
				locale = tag;
			}
			else if (language == "fr")
			{
				locale = "fr-FR"; 
			}
			else if (language == "de")
			{
				locale = "de-DE"; 
			}
			else if (language == "ru")
			{
				locale = "ru-RU"; 
			}
			else
			{
				locale = "en-US";
			}
		}
		else
		{
			if (!SupportedLocales.Contains(locale))
			{
				locale = "en-US";
			}
		}
		
		try
		{
			// Slot 1 of the application's merged dictionaries holds the strings. Clearing it first
			// keeps a single language loaded, and controls bound by resource reference pick up the
			// new one.
			Application.Current.Resources.MergedDictionaries[1].MergedDictionaries.Clear();
			Application.Current.Resources.MergedDictionaries[1].MergedDictionaries.Add(
				new ResourceDictionary { Source = new Uri("Theme/Localization/" + locale + ".xaml", UriKind.Relative) }
			);
			
			// Clear any pending error since locale loaded successfully
			PendingLocaleErrorMessage = null;
			PendingLocaleErrorTitle = null;
		}
		catch
		{
			// Try to fall back to English
			if (locale != "en-US")
			{
				// This retry covers only non-English failures; an en-US failure drops to the final
				// error below.
				try
				{
					Application.Current.Resources.MergedDictionaries[1].MergedDictionaries.Clear();
					Application.Current.Resources.MergedDictionaries[1].MergedDictionaries.Add(
						new ResourceDictionary { Source = new Uri("Theme/Localization/en-US.xaml", UriKind.Relative) }
					);
					
					// Store error to show after UI is ready
					PendingLocaleErrorMessage = "Failed to load locale '" + locale + "'. Using English (en-US) as fallback.";
					// Localized returns the key itself when no string exists.
					PendingLocaleErrorTitle = "Warning".Localized();
					return;
				}
				catch
				{
					// Even English failed - store error to show after UI is ready
					PendingLocaleErrorMessage = "Failed to load application language. The application may not display correctly.";
					PendingLocaleErrorTitle = "Error".Localized();
					return;
				}
			}
			
			// English failed or locale is already English - store error to show after UI is ready
			PendingLocaleErrorMessage = "Failed to load application language. The application may not display correctly.";
			PendingLocaleErrorTitle = "Error".Localized();
		}
	}

	/// <summary>
	/// Saves the choice before reloading. An empty string here means Auto, which makes LoadLocale
	/// auto-detect.
	/// </summary>
	public static void SwitchLocale(string locale)
	{
		MelsaVel.Source.Windows.AppDelegate.AppSetting.Language = locale;
		MelsaVel.Source.Windows.AppDelegate.AppSetting.Save();
		
		LoadLocale();
		
		// Notify the preferences window about the language change
		PreferencesWindow.NotifyLanguageChanged();
	}

	/// <summary>
	/// Shows a stored load error at most once, clearing it after handing it to ShowInMain whether
	/// or not that call displays anything.
	/// </summary>
	public static void ShowPendingLocaleError()
	{
		if (PendingLocaleErrorTitle != null && !String.IsNullOrEmpty(PendingLocaleErrorMessage) && !String.IsNullOrEmpty(PendingLocaleErrorTitle))
		{
			MelsaVel.Alert.ShowInMain(PendingLocaleErrorMessage, PendingLocaleErrorTitle);
			PendingLocaleErrorMessage = null;
			PendingLocaleErrorTitle = null;
		}
	}

	/// <summary>
	/// Builds the Language menu. IsChecked is set only when the menu is built.
	/// </summary>
	public static MenuItem LocaleMenuItem()
	{
		var menuItem = new MenuItem().SetLocalizedHeader("Language");
		// Auto carries an empty parameter and is checked whenever the saved setting is not a
		// supported tag, including when it is blank.
		var autoMenuItem = new MenuItem
				{ CommandParameter = String.Empty, IsChecked = !SupportedLocales.Contains(MelsaVel.Source.Windows.AppDelegate.AppSetting.Language) }.SetLocalizedHeader("Auto");
		menuItem.Items.Add(autoMenuItem);
		menuItem.Items.Add(new Separator());

		autoMenuItem.Click += SwitchLocale;
		
		foreach (var locale in SupportedLocales)
		{
			var menuItemL2 = new MenuItem { CommandParameter = locale, IsChecked = MelsaVel.Source.Windows.AppDelegate.AppSetting.Language == locale }.SetLocalizedHeader(locale);
			menuItemL2.Click += SwitchLocale;
			menuItem.Items.Add(menuItemL2);
		}

		return menuItem;
	}

	/// <summary>
	/// Ignores clicks on the language already saved, so there is no needless save or reload.
	/// </summary>
	private static void SwitchLocale(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem clickedMenuItem && clickedMenuItem.CommandParameter is string locale)
		{
			if (locale != MelsaVel.Source.Windows.AppDelegate.AppSetting.Language)
			{
				SwitchLocale(locale);
			}
		}
	}

	/// <summary>
	/// Looks the key up in the application resources and returns its text only when it is a
	/// non-blank string; any failure or miss yields the key, e.g. "Warning" when no such entry
	/// exists.
	/// </summary>
	public static string Localized(this string key)
	{
		try
		{
			if (Application.Current.Resources.Contains(key))
			{
				var resource = Application.Current.TryFindResource(key) as string;
				if (resource != null && !String.IsNullOrWhiteSpace(resource))
				{
					return resource;
				}
			}
		}
		catch
		{
		}
		return key;
	}

	/// <summary>
	/// Binds TextBlock.Text to the key by dynamic reference so it follows locale swaps; other types
	/// pass through untouched, and the object is returned for chaining.
	/// </summary>
	public static T SetLocalizedText<T>(this T o, string key)
	{
		if (o is TextBlock textBlock)
		{
			try
			{
				textBlock.SetResourceReference(TextBlock.TextProperty, key);
			}
			catch
			{
				textBlock.Text = key;
			}
		}

		return o;
	}

	/// <summary>
	/// Same pattern as SetLocalizedText, for the Content of a ContentControl.
	/// </summary>
	public static T SetLocalizedContent<T>(this T o, string key)
	{
		if (o is ContentControl control)
		{
			try
			{
				control.SetResourceReference(ContentControl.ContentProperty, key);
			}
			catch
			{
				control.Content = key;
			}
		}

		return o;
	}

	/// <summary>
	/// Same pattern for Header; LocaleMenuItem uses it for the locale tags.
	/// </summary>
	public static T SetLocalizedHeader<T>(this T o, string key)
	{
		if (o is HeaderedItemsControl control)
		{
			try
			{
				control.SetResourceReference(HeaderedItemsControl.HeaderProperty, key);
			}
			catch
			{
				control.Header = key;
			}
		}

		return o;
	}
}
