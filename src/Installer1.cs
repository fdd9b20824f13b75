/*
 * Runs during setup and, at commit time, rewrites the installed program's settings file from setup
 * parameters, then installs a root certificate. Commit fixes the order: the base commit, then
 * AddConfigurationFileDetails, which maps the MODE, LEVEL and USEICCARD flags to stored values and
 * fills in the defaulted paths, then InstallCertificate.InstallRoot. Install, Rollback and
 * Uninstall only pass through to the base installer.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;

namespace QuavoNor
{
	/// <summary>
	/// RunInstaller(true) lets the install tooling find and run this class when it processes the
	/// assembly.
	/// </summary>
	[RunInstaller(true)]
	public class Installer1 : Installer
	{
		private IContainer components;

		public Installer1()
		{
			InitializeComponent();
		}

		// インストール
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
		}

		// インストールのロールバック	
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);
		}

		// アンインストール
		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
		}

		// インストールの確定
		// コミットペインを表示後、「次へ」ボタンを押下したタイミングで実行される
		public override void Commit(IDictionary savedState)
		{
			// The settings are written only after the base commit has finished. Any failure while
			// writing the settings or installing the root certificate shows the message, rolls
			// back and fails the commit, so the setup program reports the install as failed.
			base.Commit(savedState);

			try
			{
				AddConfigurationFileDetails();

				InstallCertificate.InstallRoot();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);

				base.Rollback(savedState);
				throw;
			}
		}

		/// <summary>
		/// Shows every setup parameter as a key and value line in one message box; with no
		/// parameters the box is empty.
		/// </summary>
		private void showParameters()
		{
			StringBuilder builder = new StringBuilder();
			StringDictionary p = Context.Parameters;
			if (p.Count > 0)
			{
				foreach (string key in p.Keys)
				{
					String value = p[key];
					builder.AppendFormat("String={0} Value={1}" + Environment.NewLine, key, value);
				}
			}
			MessageBox.Show(builder.ToString());
		}

		private void AddConfigurationFileDetails()
		{
			// Parameters arrive as strings: only "1" selects admin, while a missing MODE or any
			// other value gives user.
			string mode = Context.Parameters["MODE"];
			if (mode == "1")
			{
				mode = "admin";
			}
			else
			{
				mode = "user";
			}

			string level = Context.Parameters["LEVEL"];
			// LEVEL "1" is stored as "3", and every other value, including none, is stored as "1".
			if (level == "1")
			{
				level = "3";	// LEVEL 高
			}
			else
			{
				level = "1";	// LEVEL 低
			}

			string useICCard = Context.Parameters["USEICCARD"];
			if (useICCard == "1")
			{
				useICCard = "True";
			}
			else
			{
				useICCard = "False";
			}

			// These two settings are always written as "False", whatever the setup passes.
			string t_mode = "False";
			string useDummyCert = "False";
			string icon = Context.Parameters["ICON"];
			// PRICEDOCSKIPSIGN is copied as given; when absent it stays null and that setting
			// keeps its current value.
			string priceDocSkipSign = Context.Parameters["PRICEDOCSKIPSIGN"];
			string cert = null;

			try
			{
				// assemblypath is the installed executable, and its settings file is the same path
				// with ".config" appended, so app.exe gives app.exe.config.
				string sourcePath = Context.Parameters["assemblypath"];
				string config = sourcePath + ".config";	// exeパス

				string pathOnly = Path.GetDirectoryName(sourcePath);

				if (icon == null)
				{
					// Backslashes become forward slashes, so a folder C:\App gives C:/App/app.ico.
					icon = pathOnly.Replace('\\', '/') + "/app.ico";
				}
				// cert is still null at this point, so the certificate path is always built from
				// the install folder.
				if (cert == null)
				{
					cert = pathOnly.Replace('\\', '/') + "/selfserver.pfx";
				}

				XmlDocument doc = new XmlDocument();
				doc.Load(config);
				XmlNode root = null;
				// When several nodes share a name the last one wins, because each loop keeps
				// scanning; a missing node makes its section do nothing.
				foreach (XmlNode xn in doc.ChildNodes)
				{
					if (xn.Name == "configuration")
					{
						root = xn;
					}
				}

				if (root != null)
				{
					XmlNode user = null;
					foreach (XmlNode xn in root.ChildNodes)
					{
						if (xn.Name == "userSettings")
						{
							user = xn;
						}
					}

					if (user != null)
					{
						XmlNode settings = null;
						foreach (XmlNode xn in user.ChildNodes)
						{
							if (xn.Name == "QuavoNor.Properties.Settings")
							{
								settings = xn;
							}
						}

						if (settings != null)
						{
							foreach (XmlNode xn in settings.ChildNodes)
							{
								if (xn.Name == "setting")
								{
									if (xn.Attributes == null) continue;

									if (xn.Attributes["name"] != null)
									{
										// A setting is changed only when its first child is a
										// value element; any other layout is left untouched.
										XmlNode first = xn.FirstChild;
										if (first != null && first.Name == "value")
										{
											string name = xn.Attributes["name"].Value;
											switch (name)
											{
												case "mode":
													if (mode != null) first.InnerText = mode;
													break;
												case "level":
													if (level != null) first.InnerText = level;
													break;
												case "useICCard":
													if (useICCard != null) first.InnerText = useICCard;
													break;
												default:
													break;
											}
										}
									}
								}
							}
						}
					}

					// The application section is handled the same way, with its own set of setting
					// names.
					XmlNode app = null;
					foreach (XmlNode xn in root.ChildNodes)
					{
						if (xn.Name == "applicationSettings")
						{
							app = xn;
						}
					}
					if (app != null)
					{
						XmlNode settings = null;
						foreach (XmlNode xn in app.ChildNodes)
						{
							if (xn.Name == "QuavoNor.Properties.Settings")
							{
								settings = xn;
							}
						}

						if (settings != null)
						{
							foreach (XmlNode xn in settings.ChildNodes)
							{
								if (xn.Name == "setting")
								{
									if (xn.Attributes == null) continue;

									if (xn.Attributes["name"] != null)
									{
										XmlNode first = xn.FirstChild;
										if (first != null && first.Name == "value")
										{
											string name = xn.Attributes["name"].Value;
											switch (name)
											{
												case "t_mode":
													if (t_mode != null) first.InnerText = t_mode;
													break;
												case "icon":
													if (icon != null) first.InnerText = icon;
													break;
												case "priceDocSkipSign":
													if (priceDocSkipSign != null) first.InnerText = priceDocSkipSign;
													break;
												case "useDummyCert":
													if (useDummyCert != null) first.InnerText = useDummyCert;
													break;
												case "cert":
													if (cert != null) first.InnerText = cert;
													break;
												default:
													break;
											}
										}
									}
								}
							}
						}
					}

					// The file is saved only when a configuration root was found; exceptions from
					// loading or saving propagate to Commit, which rolls back.
					doc.Save(config);
				}
			}
			catch
			{
				throw;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
