/*
 * Static helpers for clinical-document XML built on XmlDocument and XElement. A namespace manager
 * binds the cda, ext, xs and xsi prefixes for namespaced XPath queries, and the same namespace
 * constants are used to declare namespaces on a new ClinicalDocument root and to fill in a missing
 * URI when renaming. The edit helpers accept only element nodes and return null or false for any
 * other input. The path helpers build positional paths in which each index counts same-named
 * siblings and starts at 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Torvirix.Utilities.XmlHelper
{
	/// <summary>
	/// Utility functions to fix up anomalies in XML text, and some generic XML functionality.
	/// </summary>
	public class XmlHelper
	{
		private const string CdaNamespaceURI = "urn:hl7-org:v3";
		private const string ExtNamespaceURI = "http://ns.electronichealth.net.au/Ci/Cda/Extensions/3.0";
		private const string XsNamespaceURI = "http://www.w3.org/2001/XMLSchema";
		private const string XsiNamespaceURI = "http://www.w3.org/2001/XMLSchema-instance";

		/// <summary>
		/// Binds the four prefixes in the document's own name table. XPath steps must use these
		/// prefixes, because in XPath 1.0 an unprefixed name such as ClinicalDocument matches only
		/// elements in no namespace, not elements in the default namespace.
		/// </summary>
		public static XmlNamespaceManager SetupNodesNamespace(XmlDocument xmlDoc)
		{
			var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
			nsmgr.AddNamespace("cda", CdaNamespaceURI);
			nsmgr.AddNamespace("ext", ExtNamespaceURI);
			nsmgr.AddNamespace("xs", XsNamespaceURI);
			nsmgr.AddNamespace("xsi", XsiNamespaceURI);
			return nsmgr;
		}

		/// <summary>
		/// Adds an attribute to an xml node
		/// </summary>
		/// <param name="node">add an attribute to this node</param>
		/// <param name="attr">name of the new attribute</param>
		/// <param name="attVal">new value to assign to the attribute</param>
		/// <returns>new attribute on successful attribute replacement</returns>
		public static XmlNode AddAttribute(XmlNode node, string attr, string attVal = "UNK")
		{
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				if (node is XmlElement nodeElement)
				{
					// If an attribute with this name already exists, its value is updated in place
					// so no duplicate is added. Otherwise a new attribute with no namespace is
					// created through the owner document. The method returns the attribute it set.
					var att = nodeElement.GetAttributeNode(attr);
					if (att != null)
					{
						att.Value = attVal;
					}
					else
					{
						// A node with no owner document leaves att null, so nothing is appended
						// and null is returned.
						if (node.OwnerDocument != null)
						{
							att = node.OwnerDocument.CreateAttribute(attr);
						}

						if (att != null)
						{
							att.Value = attVal;
							node.Attributes?.Append(att);
						}
					}

					return att;
				}
			}
			return null;
		}

		/// <summary>
		/// Adds an attribute to an xml node
		/// </summary>
		/// <param name="node">add an attribute to this node</param>
		/// <param name="att">new XML attribute</param>
		/// <returns>new attribute on successful attribute replacement</returns>
		public static XmlNode AddAttribute(XmlNode node, XmlAttribute att)
		{
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				// Appending an attribute whose name is already in the collection replaces the
				// existing attribute rather than adding a second one.
				node.Attributes?.Append(att);
				return att;
			}
			return null;
		}

		/// <summary>
		/// Change an xml nodes value.
		/// </summary>
		/// <param name="node">node in question</param>
		/// <param name="newValue">a new value for the node</param>
		/// <returns>true on successful node value change</returns>
		public static bool ChangeNodeValue(XmlNode node, string newValue)
		{
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				// Setting InnerText replaces every child, including nested elements, with a single
				// text node.
				node.InnerText = newValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Duplicates an XML node
		/// </summary>
		/// <param name="node">xml node to duplicate</param>
		/// <returns>the new node if successful, null otherwise</returns>
		public static XmlNode DuplicateNode(XmlNode node)
		{
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				try
				{
					var parent = node.ParentNode;
					// A detached node is not cloned, and null is returned. The deep clone copies
					// the attributes and all descendants, and it is added as the parent's last
					// child rather than next to the original.
					if (parent != null)
					{
						var newNode = node.CloneNode(true);
						parent.AppendChild(newNode);
						return newNode;
					}
				}
				catch (Exception e)
				{
					// The failure is rethrown as a plain Exception that carries the element name
					// and the original message.
					if (node is XmlElement nodeElement)
						throw new Exception(nodeElement.Name + " could not be duplicated. Because: " + e.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Renames an xml node using namespaceURI, namespace and qualifiedName
		/// </summary>
		/// <param name="node">xml node to rename</param>
		/// <param name="namespaceURI">new namespaceURI</param>
		/// <param name="ns">new namespace</param>
		/// <param name="qualifiedName">new qualified name</param>
		/// <returns>new node if successful, null otherwise</returns>
		public static XmlNode RenameNode(XmlNode node, string namespaceURI,
			string ns, string qualifiedName)
		{
			if (node != null && node.NodeType == XmlNodeType.Element)
			{
				var element = (XmlElement) node;
				// An empty prefix keeps the element's current prefix. An empty URI is then filled
				// in only for the cda and ext prefixes, so any other prefix keeps the empty URI.
				// Example: renaming cda:entry with empty ns and namespaceURI gives prefix cda and
				// URI urn:hl7-org:v3.
				if (ns == "")
				{
					ns = element.Prefix;
				}

				if (namespaceURI == "")
				{
					if (ns == "cda")
					{
						namespaceURI = CdaNamespaceURI;
					}
					else if (ns == "ext")
					{
						namespaceURI = ExtNamespaceURI;
					}
				}

				if (element.OwnerDocument != null)
				{
					var newElement = element.OwnerDocument.CreateElement(ns, qualifiedName, namespaceURI);
					// Transfer the attributes.
					while (element.HasAttributes)
						newElement.SetAttributeNode(element.RemoveAttributeNode(element.Attributes[0]));
					// transfer the children.
					while (element.HasChildNodes)
						newElement.AppendChild(element.RemoveChild(element.FirstChild));
					// An element that has a parent is swapped in place. Otherwise the document's
					// top-level nodes are taken off one at a time, any node named ClinicalDocument
					// is replaced by the new element, and the nodes are then re-appended in their
					// original order.
					if (element.ParentNode != null)
					{
						element.ParentNode.ReplaceChild(newElement, element);
					}
					else if (element.OwnerDocument != null)
					{
						var lst = new List<XmlNode>();
						var oldDoc = element.OwnerDocument;
						try
						{
							while (oldDoc.FirstChild != null)
							{
								if (oldDoc.FirstChild.Name != "ClinicalDocument")
								{
									lst.Add(oldDoc.RemoveChild(oldDoc.FirstChild));
								}
								else
								{
									lst.Add(newElement);
									oldDoc.RemoveChild(oldDoc.FirstChild);
								}
							}

							oldDoc.RemoveAll();
							foreach (var n in lst)
							{
								oldDoc.AppendChild(n);
							}
						}
						catch (Exception e)
						{
							// Errors during the rebuild are only written to the console, and the
							// new element is still returned.
							Console.WriteLine(@"********* Error: " + e.Message + @" *********");
						}
					}

					return newElement;
				}
			}

			return null;
		}

		/// <summary>
		/// Creates a simple xml with the header defined for we use.
		/// </summary>
		/// <returns>xml document</returns>
		public static XmlDocument CreateXmlV1Document()
		{
			var xmlDoc = new XmlDocument();
			// The standalone argument is empty, so the declaration carries only the version and
			// the encoding.
			var docNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "");
			xmlDoc.AppendChild(docNode);
			return xmlDoc;
		}

		/// <summary>
		/// Creates an "empty" Torvirix-Uplift-CDA-Rev3 document. This is the generic retrofitted CDA. No template specific
		/// structure should be built in.
		/// </summary>
		/// <returns>XmlDocument with custom header and style sheet declaration</returns>
		public static XmlDocument CreateTorvirixCdaDocument()
		{
			var xmlDoc = CreateXmlV1Document();
			// The stylesheet instruction has to sit after the declaration and before the root
			// element, so the root is added only after this method returns.
			var procInst = xmlDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" xmlns=\"http://www.w3.org/1999/xhtml\" href=\"DH_Generic_CDA_Stylesheet.xsl\"");
			xmlDoc.AppendChild(procInst);
			return xmlDoc;
		}

		/// <summary>
		/// Creates an "empty" ClinicalDocument document. This is the root node of the retrofitted CDA. No template specific
		/// structure should be built in.
		/// </summary>
		/// <returns>XmlDocument with custom header and style sheet declaration</returns>
		public static XmlDocument CreateClinicalDocument()
		{
			var xmlDoc = CreateTorvirixCdaDocument();
			// The root is created in the default namespace, so it is written without a prefix. The
			// explicit xmlns attributes declare the default namespace and the ext, xs and xsi
			// prefixes on the root, so that descendants can use them.
			var root = xmlDoc.CreateElement("ClinicalDocument", CdaNamespaceURI);
			xmlDoc.AppendChild(root);
			var att = xmlDoc.CreateAttribute("xmlns");
			att.Value = CdaNamespaceURI;
			root.Attributes?.Append(att);
			att = xmlDoc.CreateAttribute("xmlns:ext");
			att.Value = ExtNamespaceURI;
			root.Attributes?.Append(att);
			att = xmlDoc.CreateAttribute("xmlns:xs");
			att.Value = XsNamespaceURI;
			root.Attributes?.Append(att);
			att = xmlDoc.CreateAttribute("xmlns:xsi");
			att.Value = XsiNamespaceURI;
			root.Attributes?.Append(att);
			return xmlDoc;
		}

		/// <summary>
		/// Utility wrapper for an xml document SelectNodes method
		/// </summary>
		/// <param name="xmlDoc">the xml document</param>
		/// <param name="slctExpr">the valid XPath expression</param>
		/// <param name="result">returns the list of nodes after the search</param>
		public static void SelectNodes(XmlDocument xmlDoc, string slctExpr, ref List<XmlNode> result)
		{
			// Matches are appended to the caller's list, so they add up across calls. A document
			// with no root element leaves the list unchanged. Relative expressions are evaluated
			// from the root element.
			var root = xmlDoc.DocumentElement;
			var nsmgr = SetupNodesNamespace(xmlDoc);
			if (root == null)
				return;
			var lstNode = root.SelectNodes(slctExpr, nsmgr);
			if (lstNode != null)
				result.AddRange(lstNode.Cast<XmlNode>());
		}

		public static bool IsAttributeXpathFoundInNode(XmlNode node, string attrPredicate)
		{
			if (node == null || node.NodeType != XmlNodeType.Element)
				return false;
			if (!attrPredicate.StartsWith("@"))
				return false;
			// clean up the predicate first.
			var att = attrPredicate.Substring(1);
			var attr = att;
			var value = "";
			if (att.Contains("="))
			{
				attr = att.Substring(0, att.IndexOf("=", StringComparison.Ordinal)).Trim();
				value = att.Substring(att.IndexOf("=", StringComparison.Ordinal) + 1).Trim().Replace("'", "");
			}

			return node.Attributes != null && (from XmlAttribute attribute in node.Attributes
				where attribute.Name == attr
				where value == "" || attribute.Value == value
				select attribute).Any();
		}

		/// <summary>
		/// Walks up from the node to the document and prepends one step at each level, so the path
		/// is built right to left. Example: the second entry child of root ClinicalDocument gives
		/// /ClinicalDocument[1]/entry[2]. Each step uses the node's qualified name as written.
		/// Other node kinds throw, as does a chain that never reaches a document.
		/// </summary>
		public static string FindXPath(XmlNode node)
		{
			var builder = new System.Text.StringBuilder();
			while (node != null)
			{
				switch (node.NodeType)
				{
					case XmlNodeType.Attribute:
						builder.Insert(0, "/@" + node.Name);
						node = ((XmlAttribute) node).OwnerElement;
						break;
					case XmlNodeType.Element:
						var index = FindElementIndex((XmlElement) node);
						builder.Insert(0, "/" + node.Name + "[" + index + "]");
						node = node.ParentNode;
						break;
					case XmlNodeType.Document:
						return builder.ToString();
					default:
						throw new ArgumentException("Only elements and attributes are supported");
				}
			}

			throw new ArgumentException("Node was not in a document");
		}

		public static string GetPath(XElement element)
		{
			// Joins local names from the root down with / and no leading slash, adding [n] only
			// when n is above 1. Example: for an unnamespaced third item under root, the result is
			// root/item[3].
			return string.Join("/",element.AncestorsAndSelf().Reverse().Select( e => GetIndex(e) == 1 ?e.Name.LocalName: string.Format("{0}[{1}]", e.Name.LocalName, GetIndex(e))));
		}

		/// <summary>
		/// Returns 1 for the document's root element. Otherwise it counts the parent's element
		/// children that have the same qualified name, in document order, until it reaches this
		/// element. A detached element throws.
		/// </summary>
		private static int FindElementIndex(XmlElement element)
		{
			var index = 1;
			var parentNode = element.ParentNode;
			if (parentNode is XmlDocument)
				return index;
			var parent = (XmlElement) parentNode;
			if (parent != null)
			{
				foreach (var candidate in parent.ChildNodes.Cast<XmlNode>().Where(candidate => candidate is XmlElement && candidate.Name == element.Name))
				{
					if (candidate == element)
						return index;
					index += 1;
				}
			}

			throw new ArgumentException("Couldn't find element within parent");
		}

		private static int GetIndex(XElement element)
		{
			var index = 1;
			if (element.Parent == null)
				return index;
			// Adds the number of earlier siblings with the same name, namespace included. Example:
			// the third item under a parent gets 1 + 2 = 3.
			index += element.Parent.Elements(element.Name).TakeWhile(e => e != element).Count();
			return index;
		}
	}
}
