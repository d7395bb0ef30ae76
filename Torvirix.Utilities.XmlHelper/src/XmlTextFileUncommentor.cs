/*
 * Rewrites a text file so that each multi-line XML comment block whose content parses as XML
 * becomes live markup again. Other lines, single-line comments and blocks that do not parse are
 * copied unchanged. The constructor reads the file into lines that keep their own terminators.
 * Uncomment then scans them once, collecting an open block until a line that ends in -->, and
 * writes the result, by default over the input file. Escaped markers <!-\- and -\-> inside a
 * restored block become real comment markers again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Torvirix.Utilities.XmlHelper
{
	public class XmlTextFileUncommentor
	{
		private readonly string _inPathName = "";
		private readonly string _outPathName = "";
		private string _line = "";
		private string _term = "";
		/// <summary>
		/// Reused as a parse target for each candidate block. Only whether the load succeeds or
		/// fails matters.
		/// </summary>
		private readonly XmlDocument _docTest = new XmlDocument();
		private readonly List<string> _inputLines = new List<string>();
		private readonly List<string> _outputLines = new List<string>();
		private readonly List<string> _commentBlock = new List<string>();
		private bool _inComment;

		public static void UncommentXmlFile(string inPathName, string outPathName = null)
		{
			var uc = new XmlTextFileUncommentor(inPathName, outPathName);
			uc.Uncomment();
		}

		public XmlTextFileUncommentor(string inPathName, string outPathName = null)
		{
			_inPathName = inPathName;
			_outPathName = outPathName ?? inPathName;
			ReadFromInputFile();
		}

		public void Uncomment()
		{
			for (var n = 0; n < _inputLines.Count; n += 1)
			{
				_line = _inputLines[n];
				if (_inComment)
				{
					if (IsCommentEnd())
					{
						LeaveCommentedCode();
					}
					else
					{
						_commentBlock.Add(_line);
					}
				}
				else if (IsCommentOpen())
				{
					EnterCommentedCode();
				}
				else
				{
					_outputLines.Add(_line);
				}
			}

			// A block still open at the end of the file is copied as it is.
			if (_inComment)
			{
				CopyCommentBlockToOutput();
			}

			WriteToOutputFile();
		}

		private void ReadFromInputFile()
		{
			try
			{
				using (var reader = new StreamReader(_inPathName))
				{
					int read;
					// Runs of \r and \n are gathered into one terminator attached to the preceding
					// line. As a result, \r\n counts as one break and blank lines fold into the
					// line before them, and the text is reproduced exactly when written.
					while ((read = reader.Read()) != -1)
					{
						var c = (char)read;
						if (c == '\n' || c == '\r')
						{
							_term += c.ToString();
						}
						else
						{
							if (_term != "")
							{
								StoreInputLine();
							}

							_line += c.ToString();
						}
					}

					// Stores the last line even when it is empty.
					StoreInputLine();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				throw;
			}
		}

		private void StoreInputLine()
		{
			_line += _term;
			_inputLines.Add(_line);
			_line = "";
			_term = "";
		}

		private bool IsCommentStart()
		{
			return _line.TrimStart().StartsWith("<!--");
		}

		private bool IsCommentEnd()
		{
			return _line.TrimEnd().EndsWith("-->");
		}

		private bool IsCommentOpen()
		{
			return IsCommentStart() && !IsCommentEnd();
		}

		private string StripCommentBlockEnvelope()
		{
			// Convert the first and last lines of the comment block to spaces and return the comment block as a single string.
			var s = _commentBlock[0].Replace("<!--", "    ");
			for (var n = 1; n < _commentBlock.Count - 1; n += 1)
			{
				s += _commentBlock[n];
			}

			s += _commentBlock[_commentBlock.Count - 1].Replace("-->", "   ");
			return s;
		}

		private void UncommentCommentBlockToOutput()
		{
			// Convert the first and last lines of the comment block to spaces and add the comment block to the output lines.
			foreach (var t in _commentBlock)
			{
				// Markers are replaced by blanks of the same width (4 and 3 spaces), so the
				// columns of the restored text stay aligned.
				_outputLines.Add(t.Replace("<!--", "    ").Replace("-->", "   ").Replace("<!-\\-", "<!--").Replace("-\\->", "-->"));
			}
		}

		private void CopyCommentBlockToOutput()
		{
			// Copy the commend block to the output lines.
			foreach (var t in _commentBlock)
			{
				_outputLines.Add(t);
			}
		}

		private void EnterCommentedCode()
		{
			_commentBlock.Clear();
			_commentBlock.Add(_line);
			_inComment = true;
		}

		private void LeaveCommentedCode()
		{
			_commentBlock.Add(_line);
			// A block always holds at least its opening line and its closing line, so the
			// stripping step always has a first and a last line.
			var xml = StripCommentBlockEnvelope();
			if (IsValidXmlLine(xml.Replace("<!-\\-", "<!--").Replace("-\\->", "-->")))
				UncommentCommentBlockToOutput();
			else
				CopyCommentBlockToOutput();
			_inComment = false;
		}

		/// <summary>
		/// Test the xml text to see if it is an xml structure.
		/// </summary>
		/// <param name="xmlString">the text to test</param>
		/// <returns>true if xml structure, false otherwise</returns>
		private bool IsValidXmlLine(string xmlString)
		{
			try
			{
				// Prefixes are removed so that ext, xsi and xs names still load without
				// declarations inside the block. The block must still form a single well-formed
				// root.
				_docTest.LoadXml(xmlString.Replace("ext:", "").Replace("xsi:", "").Replace("xs:", ""));
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Write the output lines to the output text file.
		/// </summary>
		private void WriteToOutputFile()
		{
			// Only a backslash is treated as a path separator, and the containing folder is
			// created when it does not exist.
			var separatorIndex = _outPathName.LastIndexOf('\\');
			if (separatorIndex > 0)
			{
				var directoryInfo = new DirectoryInfo(_outPathName.Substring(0, separatorIndex));
				if (!directoryInfo.Exists)
				{
					directoryInfo.Create();
				}
			}
			using (var writer = new StreamWriter(_outPathName, false))
			{
				foreach (var t in _outputLines)
				{
					writer.Write(t);
				}
				writer.Close();
			}
		}

	}
}
