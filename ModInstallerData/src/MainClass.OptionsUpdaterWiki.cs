/*
 * Implements several UI features of the installer in one place. It shows the version text, builds
 * ten reusable option-selector rows, and composes dependency labels. It also saves, shows and
 * restores an XML record of installed packages, and picks loading texts without repeats. The
 * updater compares a remote MD5 list with local files on a background worker, and the wiki panel
 * shows pages loaded from config. Most paths read or change the shared `sharedFunctions.Packages`
 * list. Call `WikiLoadPages` before `WikiParseDescription`, and `LoadingTextsLoad` before
 * `LoadingTextSelect`, because each pair shares a collection that the first call fills.
 */
using TheArtOfDev.HtmlRenderer.WPF;
using Application = System.Windows.Application;
using WinForms = System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Linq;
using K4os.Compression.LZ4;
using ModInstallerData;

namespace ModInstallerData
{
	public partial class MainClass
	{
		/// <summary>
		/// Shows the file text only when it has one of two exact shapes: "v1.23" (5 chars, dot at
		/// index 2) or "v1.23.4" (7 chars, dots at 2 and 5). `ReadAllText` keeps a trailing
		/// newline, which changes the length, so such a file leaves the text block unchanged.
		/// </summary>
		void LoadVersionNumber(TextBlock versionText)
		{
			string file = SharedFunctions.BaseDir + sharedFunctions.FCVersionFile;
			if (File.Exists(file))
			{
				string tempString = File.ReadAllText(file);
				if (tempString.StartsWith("v") && tempString.Length == 5 && tempString[2] == '.')
				{
					versionText.Text = tempString;
				}
				if (tempString.StartsWith("v") && tempString.Length == 7 && tempString[2] == '.' && tempString[5] == '.')
				{
					versionText.Text = tempString;
				}
			}
		}

		/// <summary>
		/// Builds exactly ten option rows and replaces `packageOptionUIs` with a fresh instance.
		/// Each row's controls get names ending in the row index, and the row is registered in
		/// index order, so row i in the panel is entry i in `packageOptionUIs`.
		/// </summary>
		public void GenerateOptionsList(StackPanel internalOptionsList)
		{
			packageOptionUIs = new PackageOptionUI();
			for (int i = 0; i < 10; i++)
			{
				Button btnLeft = new Button()
				{
					Style = Application.Current.FindResource("SelectButtonArrow") as Style,
					Cursor = System.Windows.Input.Cursors.Hand,
					Tag = i.ToString(),
				};
				// The handler reads the row index back from the button's `Tag`. A lambda capturing
				// the for-loop variable `i` would see its final value, 10, in every row. The left
				// arrow passes 2 and the right arrow passes 1 to `OptionChangeSelected`.
				btnLeft.Click += (object s, RoutedEventArgs e) =>
				{
					OptionChangeSelected(2, int.Parse(((s as Button).Tag as string)));
				};
				Button btnRight = new Button()
				{
					Style = Application.Current.FindResource("SelectButtonArrow2") as Style,
					Cursor = System.Windows.Input.Cursors.Hand,
					Tag = i.ToString(),
				};
				btnRight.Click += (object s, RoutedEventArgs e) =>
				{
					OptionChangeSelected(1, int.Parse(((s as Button).Tag as string)));
				};

				Rectangle rect = new Rectangle()
				{
					Style = Application.Current.FindResource("SelectButtonRect") as Style
				};
				StackPanel stpMiddle = new StackPanel()
				{
					Style = Application.Current.FindResource("SelectButtonStack") as Style,
					Name = "packageOptionPanel" + i.ToString(),
				};
				stpMiddle.Children.Add(rect);

				Grid grdMiddle = new Grid()
				{
					Style = Application.Current.FindResource("SelectButtonControlsInner") as Style,
				};
				grdMiddle.Children.Add(btnLeft);
				grdMiddle.Children.Add(stpMiddle);
				grdMiddle.Children.Add(btnRight);

				Grid grdMain = new Grid()
				{
					Style = Application.Current.FindResource("SelectButtonControls") as Style,
				};
				grdMain.Children.Add(grdMiddle);

				TextBlock optionName = new TextBlock()
				{
					Style = Application.Current.FindResource("SelectButtonName") as Style,
					Name = "packageOptionName" + i.ToString(),
				};

				TextBlock optionSelected = new TextBlock()
				{
					Style = Application.Current.FindResource("SelectButtonText") as Style,
					Name = "packageOptionSelected" + i.ToString(),
				};

				Grid grdTotal = new Grid();
				grdTotal.Children.Add(optionName);
				grdTotal.Children.Add(optionSelected);
				grdTotal.Children.Add(grdMain);

				ContentControl optionCC = new ContentControl()
				{
					Style = Application.Current.FindResource("SelectButtonOuter") as Style,
					Margin = new Thickness(0, 5, 0, 0),
					Name = "packageOption" + i.ToString(),
				};
				optionCC.Content = grdTotal;
				internalOptionsList.Children.Add(optionCC);

				packageOptionUIs.Add(optionCC, stpMiddle, optionName, optionSelected);
			}
		}

		/// <summary>
		/// Fills in display names for dependencies that have none by joining the names of their
		/// packages with the localized AND/OR word in bold BBCode. Optional dependencies then get a
		/// bold localized prefix, whether their name came from config or was just built.
		/// </summary>
		public void BuildPackagesDependencies()
		{
			foreach (var pkg in sharedFunctions.Packages)
			{
				if (pkg.Dependencies != null)
				{
					foreach (var dep in pkg.Dependencies)
					{
						string action = "";
						if (dep.Action == PackageDependency.DepAction.AND)
						{
							action = Languages.GetString(80125);
						}
						if (dep.Action == PackageDependency.DepAction.OR)
						{
							action = Languages.GetString(98201);
						}
						if (dep.Name == null)
						{
							string tempDepNames = "";
							foreach (var depPkgFile in dep.Packages)
							{
								// The match is an exact, case-sensitive filename comparison that
								// skips placeholder packages. When nothing matches, `depPkg?.Name`
								// adds nothing to the label.
								var depPkg = (from p in sharedFunctions.Packages where p.Filename == depPkgFile && p.Name != SharedFunctions.noName select p).FirstOrDefault();
								// A separator is added only once the label is non-empty. Packages
								// A, B and C with OR give "A [b]or[/b] B [b]or[/b] C", where "or"
								// stands for the localized word.
								tempDepNames += $"{(tempDepNames == "" ? "" : $" [b]{action}[/b] ")}{depPkg?.Name}";
							}
							dep.Name = tempDepNames;
						}

						if (dep.Action == PackageDependency.DepAction.Optional)
						{
							dep.Name = $"[b]{Languages.GetString(32015)}:[/b] {dep.Name}";
						}
					}
				}
			}
		}

		/// <summary>
		/// Dispatches on `action`: 0 saves the selected packages to the record file, 1 deletes it,
		/// 2 shows it in the description area, 3 closes that view, and 4 restores the selection
		/// from it. Only actions 2 and 3 use the two grid arguments.
		/// </summary>
		public void InstalledPackagesOps(int action, Grid mainControlsMain = null, Grid mainControlsInstalledPkgs = null)
		{
			// The record file sits beside the main .fat file. For example, a `FatPath` of D\M.fat
			// with `FCMainModifyFile` M becomes D\ followed by `installedPkgsFile`.
			string installedPkgsFilePath = sharedFunctions.FatPath.Replace(sharedFunctions.FCMainModifyFile + ".fat", installedPkgsFile);
			// Actions 2 and 4 read the file, so a missing file shows a dialog and ends the call.
			if (action == 2 || action == 4)
			{
				if (!File.Exists(installedPkgsFilePath))
				{
					showDialog(Languages.GetString(58603), Languages.GetString(23402), Languages.GetString(52086));
					return;
				}
			}

			if (action == 0)
			{
				// Writes ModInstallerInstalled/Packages/Package elements with FileName, Name and
				// IsBasePackage attributes. Packages with options also get Options/Option children
				// carrying ID, the selected index as Value, Name, and the selected value's display
				// name as ValName. Actions 2 and 4 read these same names back.
				XDocument installedPackages = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
				XElement rootInstalled = new XElement("ModInstallerInstalled");
				XElement packagesInstalled = new XElement("Packages");
				foreach (var package in sharedFunctions.Packages)
				{
					// Skips placeholder packages and packages not selected for install.
					if (package.Name == SharedFunctions.noName || !package.Include)
					{
						continue;
					}
					XElement oneInstalledPackage = new XElement("Package");
					oneInstalledPackage.Add(new XAttribute("FileName", package.Filename));
					oneInstalledPackage.Add(new XAttribute("Name", package.Name));
					oneInstalledPackage.Add(new XAttribute("IsBasePackage", package.IsBasePackage ? "true" : "false"));
					if (package.OptionExist)
					{
						XElement optionsInstalled = new XElement("Options");
						foreach (var option in package.Options)
						{
							XElement optionIns = new XElement("Option");
							optionIns.Add(new XAttribute("ID", option.OptionID));
							optionIns.Add(new XAttribute("Value", option.OptionSelected.ToString()));
							optionIns.Add(new XAttribute("Name", option.OptionName));
							// The selected index must be valid for `OptionNames`, otherwise this
							// lookup throws.
							optionIns.Add(new XAttribute("ValName", option.OptionNames[option.OptionSelected]));
							optionsInstalled.Add(optionIns);
						}
						oneInstalledPackage.Add(optionsInstalled);
					}
					packagesInstalled.Add(oneInstalledPackage);
				}
				rootInstalled.Add(packagesInstalled);
				installedPackages.Add(rootInstalled);
				installedPackages.Save(installedPkgsFilePath);
			}

			if (action == 1)
			{
				if (File.Exists(installedPkgsFilePath))
				{
					File.Delete(installedPkgsFilePath);
				}
			}

			if (action == 2)
			{
				installedPackagesOpened = true;
				mainControlsMain.Visibility = Visibility.Hidden;
				mainControlsInstalledPkgs.Visibility = Visibility.Visible;
				string otherPkgs = "";
				// The unknown-packages list starts with an explanatory item, so that section
				// always shows at least one entry.
				string unknownPkgs = "<li>" + Languages.GetString(59701) + "</li>";
				string basePkgs = "";
				// Files written by action 0 can start with a UTF-8 byte-order mark. It is stripped
				// so the parsed text begins with the XML declaration.
				string fileText = Encoding.UTF8.GetString(File.ReadAllBytes(installedPkgsFilePath));
				string UTF8Preamble = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
				if (fileText.StartsWith(UTF8Preamble))
				{
					fileText = fileText.Remove(0, UTF8Preamble.Length);
				}
				XDocument installedPackages = XDocument.Parse(fileText);
				var ipPackages = from p in installedPackages.Element("ModInstallerInstalled").Element("Packages").Elements("Package") select p;
				foreach (XElement thisPackage in ipPackages)
				{
					string filename = thisPackage.Attribute("FileName").Value;
					string name = thisPackage.Attribute("Name").Value;
					bool isBase = thisPackage.Attribute("IsBasePackage").Value == "true";
					IEnumerable<XElement> options = thisPackage.Element("Options")?.Elements("Option");
					// Matching is case-insensitive and ignores placeholders. A recorded package
					// missing from the current list goes to the unknown section even if it was a
					// base package.
					bool knownFile = sharedFunctions.Packages.Where(p => p.Name != SharedFunctions.noName && p.Filename.ToLower() == filename.ToLower()).Any();

					// Each package becomes a list item, and its options become a nested list of
					// "Name: ValName" lines.
					string toWrite = "<li>" + name;
					if (options != null)
					{
						toWrite += "<ul>";
						foreach (XElement o in options)
						{
							toWrite += "<li>" + o.Attribute("Name").Value + ": " + o.Attribute("ValName").Value + "</li>";
						}
						toWrite += "</ul>";
					}
					toWrite += "</li>";

					if (knownFile)
					{
						if (isBase)
						{
							basePkgs += toWrite;
						}
						else
						{
							otherPkgs += toWrite;
						}
					}
					else
					{
						unknownPkgs += toWrite;
					}
				}

				// Builds the HTML with sections in this order: unknown, other, then base packages.
				// Section titles use `mainColor` inline, and the CSS template's three colour
				// placeholders are filled in before rendering.
				string header = "";
				header += "<div style=\"margin-bottom:10px\"><span class=\"header-text\" style=\"font-size:22px;font-weight:bold\">" + Languages.GetString(97012) + "</span></div>";
				header += "<p>" + Languages.GetString(39102) + "</p>";
				header += "<p>" + Languages.GetString(30012) + "</p>";
				header += "<div><span style=\"font-size:20px;color:" + mainColor + "; font-weight:bold\">" + Languages.GetString(45920) + "</span></div>";
				header += "<ul>" + unknownPkgs + "</ul><br>";
				header += "<div><span style=\"font-size:20px;color:" + mainColor + ";font-weight:bold\">" + Languages.GetString(86012) + "</span></div>";
				header += "<ul>" + otherPkgs + "</ul><br>";
				header += "<div><span style=\"font-size:20px;color:" + mainColor + ";font-weight:bold\">" + Languages.GetString(45593) + "</span></div>";
				header += "<ul>" + basePkgs + "</ul><br>";
				string css = packageDescriptionCss
					.Replace("::main:color::", mainColor)
					.Replace("::header:color::", headerColor)
					.Replace("::text:color::", textColor);

				DescriptionAreaStyle(header, css);
			}

			if (action == 3)
			{
				// Undoes action 2 by clearing the description, resetting the flag and swapping the
				// same two grids back.
				packageDescription.Text = null;
				installedPackagesOpened = false;
				mainControlsMain.Visibility = Visibility.Visible;
				mainControlsInstalledPkgs.Visibility = Visibility.Hidden;
			}

			if (action == 4)
			{
				// On confirmation, every package is first deselected with State 0. Each recorded
				// package found by a case-insensitive filename match is then re-selected with
				// State 1. If two non-placeholder packages share that filename, `SingleOrDefault`
				// throws.
				if (showDialog(Languages.GetString(58603), Languages.GetString(39502), Languages.GetString(39552), true, Languages.GetString(49607)))
				{
					foreach (var package in sharedFunctions.Packages)
					{
						package.Include = false;
						package.State = 0;
					}
					string fileText = Encoding.UTF8.GetString(File.ReadAllBytes(installedPkgsFilePath));
					string UTF8Preamble = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
					if (fileText.StartsWith(UTF8Preamble))
					{
						fileText = fileText.Remove(0, UTF8Preamble.Length);
					}
					XDocument installedPackages = XDocument.Parse(fileText);
					var ipPackages = from p in installedPackages.Element("ModInstallerInstalled").Element("Packages").Elements("Package") select p;
					foreach (XElement thisPackage in ipPackages)
					{
						string filename = thisPackage.Attribute("FileName").Value;
						Package tempPackage = sharedFunctions.Packages.Where(p => p.Name != SharedFunctions.noName && p.Filename.ToLower() == filename.ToLower()).SingleOrDefault();
						if (tempPackage != null)
						{
							tempPackage.Include = true;
							tempPackage.State = 1;
							// `Elements` returns an empty sequence rather than null, so a package
							// without Options simply skips this loop. Saved values are applied by
							// matching option ID, unknown IDs are ignored, and a non-numeric Value
							// makes `int.Parse` throw.
							foreach (var to in thisPackage.Elements("Options")?.Elements("Option"))
							{
								string toID = to.Attribute("ID").Value;
								foreach (var o in tempPackage.Options)
								{
									if (o.OptionID == toID)
									{
										o.OptionSelected = int.Parse(to.Attribute("Value").Value);
									}
								}
							}
						}
					}

					// Re-checks the selection and refreshes the list and conflict display, the
					// same sequence `SelectDependencyPackages` ends with.
					sharedFunctions.VerifySelectedPackages();
					UpdateList();
					ShowConflictingPackages(true);
				}
			}
		}

		/// <summary>
		/// The text after the first ';' holds comma-separated groups, each a '*'-separated list of
		/// alternative filenames. For "x;a*b,c", if neither a nor b is selected, the package among
		/// them that comes first in `sharedFunctions.Packages` is selected, and c is handled the
		/// same way. Groups with no known package are skipped.
		/// </summary>
		void SelectDependencyPackages(string data)
		{
			if (!showDialog(Languages.GetString(77921), Languages.GetString(60188), Languages.GetString(39552), true, Languages.GetString(49607)))
			{
				return;
			}
			string[] tempString = data.Split(';');
			string[] pkgsToCheck = tempString[1].Split(',');
			foreach (var pkgsCheck in pkgsToCheck)
			{
				string[] pkgsList = pkgsCheck.ToLower().Split('*');
				var tempPkgs = sharedFunctions.Packages.Where(p => p.Name != SharedFunctions.noName && pkgsList.Contains(p.Filename.ToLower()));
				if (tempPkgs.Any())
				{
					bool found = false;
					foreach (var pkg in tempPkgs)
					{
						if (pkg.Include)
						{
							found = true;
						}
					}
					if (!found)
					{
						var tempPkg = tempPkgs.FirstOrDefault();
						tempPkg.Include = true;
						tempPkg.State = 1;
					}
				}
			}
			sharedFunctions.VerifySelectedPackages();
			UpdateList();
			ShowConflictingPackages(true);
		}

		/// <summary>
		/// Maps the current game type to a config element suffix. An entry with empty text falls
		/// back to the localized string named by its stringID attribute. Keys are numbered 0, 1, 2…
		/// in order, which is what `LoadingTextSelect` relies on when it draws a random index.
		/// </summary>
		void LoadingTextsLoad()
		{
			string fc = "";
			if (sharedFunctions.CurrentGame == GameType.FarCry3)
			{
				fc = "3";
			}
			if (sharedFunctions.CurrentGame == GameType.FarCry4)
			{
				fc = "4";
			}
			if (sharedFunctions.CurrentGame == GameType.FarCry5)
			{
				fc = "5";
			}
			if (sharedFunctions.CurrentGame == GameType.FarCryNewDawn)
			{
				fc = "ND";
			}
			if (sharedFunctions.CurrentGame == GameType.FarCry6)
			{
				fc = "6";
			}
			int i = 0;
			var texts = Config.GetConfig("LoadingTexts").Element("FC" + fc).Elements("LoadingText");
			if (texts != null)
			{
				foreach (var xmlElement in texts)
				{
					string tempValue = xmlElement.Value;
					if (tempValue == null || tempValue == "")
					{
						tempValue = Languages.GetString(int.Parse(xmlElement.Attribute("stringID").Value));
					}
					loadingTexts.Add(i, tempValue);
					i++;
				}
			}
		}

		/// <summary>
		/// Returns `orig` when no texts were loaded. Otherwise it draws random indexes until one
		/// not yet shown comes up. The history is cleared once every text has been shown, so the
		/// loop always has a free index. With three texts and {0, 2} already shown, it redraws
		/// until it gets 1, and the next call starts a new cycle.
		/// </summary>
		public static string LoadingTextSelect(string orig)
		{
			if (loadingTexts.Count <= 0)
			{
				return orig;
			}
			Random rnd = new Random();
			int selected = rnd.Next(0, loadingTexts.Count);
			if (loadingTextsShown.Count == loadingTexts.Count)
			{
				loadingTextsShown.Clear();
			}
			while (loadingTextsShown.Contains(selected))
			{
				selected = rnd.Next(0, loadingTexts.Count);
			}
			loadingTextsShown.Add(selected);
			return loadingTexts[selected];
		}

		/// <summary>
		/// With `onlyInform`, runs a silent check: it fetches the changelog and makes `updBtn`
		/// visible at the first file that needs updating. Otherwise it asks for confirmation, locks
		/// the window behind a loading dialog and downloads every mismatched file. After a cancel
		/// the app keeps running, but on success or failure the process exits.
		/// </summary>
		public void Updater(bool onlyInform, Button updBtn)
		{
			Logging.Write("Checking for new updates...");
			Window diolog = null;
			if (!onlyInform)
			{
				Logging.Write("User clicked to the button.");
				if (!showDialog(Languages.GetString(87025), Languages.GetString(73085), Languages.GetString(39552), true, Languages.GetString(49607)))
				{
					Logging.Write("...and canceled the update.");
					return;
				}
				watchModifiedFiles = false;
				TaskbarStatus(1);
				progressValue = 1;
				window.IsEnabled = false;
				headerPictureViewerBg.Visibility = Visibility.Visible;
				diolog = showDialogLoading(Languages.GetString(87025), Languages.GetString(47039), Languages.GetString(28301), Languages.GetString(87025));
			}

			string remoteURL = Config.GetConfig("UpdateServer").Value + sharedFunctions.FCShortCode + "/";
			string error = "";
			// Cleared before the run and checked after each file and between download attempts, so
			// setting it to true stops the update.
			cancelPacking = false;
			BackgroundWorker updaterThread = new BackgroundWorker();
			updaterThread.DoWork += (object o, DoWorkEventArgs ea) =>
			{
				try
				{
					// This timestamp is appended as `t` to every request of the run, so each run
					// requests distinct URLs.
					DateTime utcNow = DateTime.UtcNow;
					TimeSpan unixTime = utcNow.Subtract(new DateTime(1970, 1, 1));
					int unixTimestamp = (int)(unixTime.TotalSeconds);

					using HttpClient httpClient = new HttpClient();

					string[] hashes = Array.Empty<string>();
					byte downloadTries = 0;
					do
					{
						// The response is split on `Environment.NewLine` and the last piece (text
						// after the final newline) is dropped. A complete list must then end with
						// an "END" line, and the list is fetched at most three times.
						hashes = httpClient.GetStringAsync(remoteURL + "hashes.md5?t=" + unixTimestamp + "&tt=" + (onlyInform ? "check" : "update")).Result.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
						hashes = hashes.Take(hashes.Length - 1).ToArray();
						downloadTries++;
					}
					while (hashes[hashes.Length - 1] != "END" && downloadTries < 3);
					// After three incomplete fetches nothing is updated, and in update mode the
					// completion handler reports the failure and exits.
					if (hashes[hashes.Length - 1] != "END")
					{
						Logging.Write("Downloaded hashes file was not complete. Canceling update.");
						error = "incomplete";
						return;
					}

					if (onlyInform)
					{
						updaterChangelog = httpClient.GetStringAsync(remoteURL + "Changelog" + sharedFunctions.FCShortCode + ".txt?t=" + unixTimestamp).Result;
					}
					List<string> remoteFiles = new List<string>();

					// Each line has the form "hash*path", and lines without '*', such as END, are
					// skipped. A path starting with "O_" marks an optional file and loses only its
					// first character, so "O_dir\f" maps to "_dir\f" both locally and remotely.
					// The remote path uses forward slashes and '#' is encoded as %23.
					foreach (string hashLine in hashes)
					{
						string[] lineParts = hashLine.Split('*');
						if (lineParts.Length < 2) { continue; }
						string listedPath = lineParts[1].Trim();
						string listedHash = lineParts[0].Trim();
						remoteFiles.Add(listedPath);

						bool optional = listedPath.StartsWith("O_");
						string localFileName = SharedFunctions.BaseDir + (optional ? listedPath.Substring(1, listedPath.Length - 1) : listedPath);
						string remoteFileName = (optional ? listedPath.Substring(1, listedPath.Length - 1) : listedPath).Replace("\\", "/");
						string pkgDir = new FileInfo(localFileName).DirectoryName;
						string remoteFileUrl = new Uri((remoteURL + remoteFileName).Replace("#", "%23")).AbsoluteUri;
						bool updateNeeded = !UpdaterVerifyFile(localFileName, listedHash, optional, pkgDir);

						// In check mode the first stale file ends the worker. The completion
						// handler does nothing in this mode, so the visible button is the only
						// result.
						if (onlyInform & updateNeeded)
						{
							Logging.Write("Updates are available!");
							window.Dispatcher.Invoke(() => updBtn.Visibility = Visibility.Visible);
							return;
						}
						if (!onlyInform & updateNeeded)
						{
							UpdaterUpdateFile(localFileName, optional, remoteFileUrl, listedHash, unixTimestamp, pkgDir);
						}
						if (cancelPacking)
						{
							Logging.Write("User cancelled updating.");
							error = "cancelled";
							return;
						}
					}

					// In update mode, deletes .a3 files in each BaseDir folder matching
					// `FCModifiedFiles` + "_*" whose "folder\file" path is absent from the list.
					// The comparison is exact and case-sensitive.
					if (!onlyInform & remoteFiles.Count > 0)
					{
						DirectoryInfo d = new DirectoryInfo(SharedFunctions.BaseDir);
						DirectoryInfo[] pkgFolders = d.GetDirectories(sharedFunctions.FCModifiedFiles + "_*");
						foreach (var pkgFolder in pkgFolders)
						{
							FileInfo[] files = pkgFolder.GetFiles("*.a3");
							for (int i = 0; i < files.Length; i++)
							{
								FileInfo file = files[i];
								if (!remoteFiles.Contains(pkgFolder.Name + "\\" + file.Name))
								{
									File.Delete(file.FullName);
									Logging.Write("File " + file.Name + " doesn't exist on remote, deleting.");
								}
							}
							Logging.Write("Directory " + pkgFolder.Name + " cleared!");
						}
					}
				}
				catch (Exception ex)
				{
					Logging.Write(SharedFunctions.devNote + ex.ToString());
					// Any non-empty `error` other than "cancelled", including "incomplete", is
					// reported as a failure by the completion handler.
					error = ex.ToString();
				}
			};
			// Does nothing in check mode. In update mode it restores the window, clears the
			// progress state and shows the result dialog.
			updaterThread.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
			{
				if (!onlyInform)
				{
					diolog.Close();
					headerPictureViewerBg.Visibility = Visibility.Hidden;
					window.IsEnabled = true;
					progressValue = 0;
					updaterFile = "";
					TaskbarStatus(0);
					if (error == "cancelled")
					{
						showDialog(Languages.GetString(87025), Languages.GetString(68003), Languages.GetString(52086));
						return;
					}
					else if (error != "")
					{
						Logging.Write("Update was not successful!");
						TaskbarStatus(2);
						showDialog(Languages.GetString(88506), Languages.GetString(71036), Languages.GetString(52086));
						TaskbarStatus(0);
					}
					else
					{
						Logging.Write("Update was successful!");
						showDialog(Languages.GetString(87025), Languages.GetString(41003), Languages.GetString(52086));
					}
					Environment.Exit(0);
				}
			};
			updaterThread.RunWorkerAsync();
		}
		/// <summary>
		/// Returns false, meaning a download is needed, in two cases: an optional file exists with
		/// a different hash, or a required file's folder exists and the file is missing or has a
		/// different hash. A missing optional file, or a required file whose folder is missing,
		/// counts as up to date. Hashes are compared as exact strings.
		/// </summary>
		private bool UpdaterVerifyFile(string localFileName, string remoteFileHash, bool optional, string pkgParentDir)
		{
			string localFileHash = "";
			if (File.Exists(localFileName))
			{
				localFileHash = CalculateMD5File(localFileName);
			}
			if ((optional && File.Exists(localFileName) && remoteFileHash != localFileHash) ||
				(!optional && Directory.Exists(pkgParentDir) && (!File.Exists(localFileName) || remoteFileHash != localFileHash)))
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Downloads to a .tmp file, up to three attempts, until the .tmp passes the same hash
		/// check or the user cancels. The old file is only replaced after that check succeeds.
		/// </summary>
		private void UpdaterUpdateFile(string localFileName, bool optional, string remoteFileUrl, string remoteFileHash, int unixTimestamp, string pkgParentDir)
		{
			Logging.Write("Updating " + localFileName + "...");
			updaterFile = Languages.GetString(47039) + Environment.NewLine + System.IO.Path.GetFileName(localFileName);
			if (File.Exists(localFileName + ".bak"))
			{
				File.Delete(localFileName + ".bak");
			}
			int tries = 0;
			bool fileVerified;
			do
			{
				if (tries > 1)
				{
					Logging.Write("Trying to download " + localFileName + " again...");
				}
				FileDownloader.DownloadFile(remoteFileUrl + "?t=" + unixTimestamp, localFileName + ".tmp");
				fileVerified = UpdaterVerifyFile(localFileName + ".tmp", remoteFileHash, optional, pkgParentDir);
				tries++;
			}
			while (!fileVerified && tries < 3 && !cancelPacking);

			// The original file stays untouched, and the run goes on with the next file.
			if (!fileVerified)
			{
				Logging.Write("Max tries to download " + localFileName + " reached. Skipping the file.");
			}
			else
			{
				// A cancel after a good download discards the .tmp, so the original stays in
				// place.
				if (cancelPacking)
				{
					if (File.Exists(localFileName + ".tmp"))
					{
						File.Delete(localFileName + ".tmp");
					}
					return;
				}
				// The original is renamed to .bak before the .tmp takes its name. Backups of .exe
				// files are kept and removed by the .bak cleanup the next time that file is
				// updated.
				if (File.Exists(localFileName))
				{
					File.Move(localFileName, localFileName + ".bak");
				}
				File.Move(localFileName + ".tmp", localFileName);
				if (!localFileName.EndsWith(".exe") && File.Exists(localFileName + ".bak"))
				{
					File.Delete(localFileName + ".bak");
				}
				Logging.Write("Updated " + localFileName);
			}
		}

		/// <summary>
		/// Refreshes the help descriptions on every toggle. Opening sets a fixed layout for the
		/// description area and swaps the grids; closing restores the layout through `ChangeUI(0)`.
		/// </summary>
		public void WikiToggle(bool open, Grid mainControls, Grid wikiControls)
		{
			UIHelpDescriptions();
			if (open)
			{
				packageDescription.Margin = new Thickness(0, 100, 27, 0);
				packageDescription.Height = 660;
				mainControls.Visibility = Visibility.Hidden;
				wikiControls.Visibility = Visibility.Visible;
			}
			else
			{
				ChangeUI(0);
				mainControls.Visibility = Visibility.Visible;
				wikiControls.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Rebuilds `wikiPages` on each call. A page's first line becomes its title and button
		/// text, and the remaining lines are trimmed and joined with "\n". For example, "Title\n
		/// a\n b" becomes "[mainheader]Title[/mainheader]\na\nb". A duplicate page id makes `Add`
		/// throw.
		/// </summary>
		public void WikiLoadPages(ItemsControl wic)
		{
			Logging.Write("Loading wiki pages...");
			var btnList = new List<ListButton>();
			var wikiPagesLoaded = Config.GetConfig("Wiki").Elements("WikiPage");
			if (wikiPagesLoaded != null)
			{
				wikiPages = new Dictionary<int, string>();
				if (wikiPagesLoaded.Count() > 0)
				{
					foreach (XElement xmlElement in wikiPagesLoaded)
					{
						string pageId = xmlElement.Attribute("id").Value;
						string pageContent = xmlElement.Value;
						if (pageContent == null || pageContent == "")
						{
							pageContent = Languages.GetString(int.Parse(xmlElement.Attribute("descriptionStringID").Value));
						}
						string[] pageContentSplit = pageContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
						string pageTitle = pageContentSplit[0];
						pageContentSplit[0] = "";
						for (int i = 0; i < pageContentSplit.Length; i++)
						{
							pageContentSplit[i] = pageContentSplit[i].Trim();
						}
						pageContent = string.Join("\n", pageContentSplit);
						string header = "[mainheader]" + pageTitle + "[/mainheader]";
						wikiPages.Add(int.Parse(pageId), header + pageContent);
						btnList.Add(new ListButton()
						{
							ButtonContent = pageTitle,
							ButtonID = pageId,
							ButtonState = 0,
							ButtonStyle = Application.Current.FindResource("ListButton") as Style,
						});
					}
				}
			}
			// Always assigned, so an empty or missing config leaves an empty button list.
			wic.ItemsSource = btnList;
			Logging.Write("Wiki pages loaded.");
		}

		/// <summary>
		/// The button's `Tag` must hold a page id as a string, and a non-numeric tag is ignored. An
		/// id not loaded by `WikiLoadPages` makes the dictionary lookup throw. A "[credits]" marker
		/// is replaced with BBCode credits for the current game and version before the page is
		/// parsed.
		/// </summary>
		public void WikiParseDescription(Button btn)
		{
			if (!int.TryParse(btn.Tag as string, out int tempID))
			{
				return;
			}
			string tempContent = wikiPages[tempID];
			if (tempContent.Contains("[credits]"))
			{
				tempContent = tempContent.Replace("[credits]", Credits.ReturnBBCredits(sharedFunctions.CurrentGame, version));
			}

			ParseDescription(tempContent, SharedFunctions.BaseDir + dataFile);
		}
	}
}
