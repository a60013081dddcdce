/*
 * Saves the mentor build list of the selected character into an XML settings file and wires a
 * button to read build data. CreateXMLNode updates the first child that matches a condition, or
 * appends a new element, so saving reuses the Group, Character and Builds chain and then rebuilds
 * the Build entries from the list view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TQVaultData;
using D2Data;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using miderix;
using System.Media;
using System.Xml.Linq;


namespace miderix
{
	public partial class MainWindow : Window
  {
		#region Mentor
		private void MentorSaveBuilds()
		{
			string cname = (cbMentorSelectCharacter.SelectedItem as CharacterDescInfo).Name;
			XDocument doc = XDocument.Load(Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "MentorSettings.xml"));
			XElement el0 = doc.Element("Group");
			XElement el1 = CreateXMLNode(el0, a1 => (a1.Attribute("Name").Value == cname), "Character", new string[1] { "Name=" + cname });
			// The condition accepts every child, so the first child element of the character node
			// is reused.
			XElement el2 = CreateXMLNode(el1, a1 => (a1 == a1), "Builds");
			// Clearing the old entries makes the list view the only source, so builds removed from
			// it disappear from the file.
			el2.Elements().Remove();

			foreach (var cdi in (lvMentorBuilds.Items as IEnumerable))
			{
				var kvp = (KeyValuePair<int, KeyValuePair<string, string>>)cdi;
				// Matching on URL means two items with the same URL end up as one element holding
				// the later item's values.
				XElement el3 = CreateXMLNode(el2, a1 => (a1.Attribute("URL").Value == kvp.Value.Key), "Build", new string[3]
				{
					"Level=" + kvp.Key.ToString(), "URL="+kvp.Value.Key, "Description="+kvp.Value.Value
				});
			}
			doc.Save(Path.Combine(NTQVGameData.Path2Save, "MIDERIX", "MentorSettings.xml"));
		}

		private XElement CreateXMLNode(XElement parentNode, Func<XElement, bool> condition, string newNodeName, params string[] nparams)
		{
			List<XAttribute> attrbutes = new List<XAttribute>();
			foreach (var param in nparams)
			{
				// Splitting into at most two parts keeps any '=' inside a value: "URL=a?b=c" gives
				// the name "URL" and the value "a?b=c".
				var pp = param.Split(new[] { '=' }, 2);
				attrbutes.Add(new XAttribute(pp[0], pp[1]));

			}
			var cn = (from a1 in parentNode.Elements() where condition(a1) select a1);

			if (cn.Count() > 0)
			{   // Update Values at existing node
				var cn0 = cn.First();
				foreach (var attr in attrbutes)
					cn0.SetAttributeValue(attr.Name, attr.Value);
				return cn0;
			}
			else
			{   // Add new Node
				XElement el2 = new XElement(newNodeName, attrbutes);
				parentNode.Add(el2);
				return el2;
			}
		}
		#endregion Mentor

		private void butReadDataFromGTBuildPage_Click(object sender, RoutedEventArgs e)
		{
			ReadDataFromGTBuildPage();
		}
  }
}
