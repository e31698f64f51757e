/*
 * Turns an S3 error response into an FError with code S3SERVICE_AMAZON_ERROR. Text content of each
 * XML element is collected under the key Amazon plus the element name; the description comes from
 * AmazonMessage, else AmazonCode, else the status alone, and every collected value plus
 * HTTPStatusCode goes into UserInfo. A null body or a parse failure falls back to an error built
 * from the status code only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Selrinor
{
	public class S3ErrorResult
	{
		Dictionary<string, string> values = new Dictionary<string, string>();
		string currentStringBuffer;

		FError myError;
		public FError Error {
			get {
				return myError;
			}
		}
		
		public S3ErrorResult(string theAction, byte[] theData, int theHTTPStatusCode) {
			if (theData != null) {
				MemoryStream ms = new MemoryStream(theData);
				try {
					using (XmlReader reader = XmlReader.Create(new StreamReader(ms))) {
						while (reader.Read()) {
							if (reader.NodeType == XmlNodeType.Element) {
								// Text is reset at each start tag but not at end tags, so an
								// enclosing end tag also records the text of its last child.
								currentStringBuffer = null;
							} else if (reader.NodeType == XmlNodeType.Text) {
								if (currentStringBuffer == null) {
									currentStringBuffer = reader.Value;
								} else {
									currentStringBuffer = currentStringBuffer + reader.Value;
								}
							} else if (reader.NodeType == XmlNodeType.EndElement) {
								if (currentStringBuffer != null) {
									// A repeated element name makes Add throw; the catch below
									// logs it and myError stays null, so the status-only fallback
									// is used.
									values.Add("Amazon" + reader.Name, currentStringBuffer);
								}
							}
						}
					}
					string desc = null;
					if (values.ContainsKey("AmazonMessage")) {
						desc = values["AmazonMessage"];
					} else if (values.ContainsKey("AmazonCode")) {
						desc = "S3 error " + theHTTPStatusCode + ": " + values["AmazonCode"];
					} else {
						desc = "S3 error " + theHTTPStatusCode;
					}
					if (desc == null) {
						desc = "unknown error";
					}
					myError = new FError(S3Service.GetErrorDomain(), FError.S3SERVICE_AMAZON_ERROR, desc);
					myError.UserInfo.Put("HTTPStatusCode", theHTTPStatusCode);
					foreach (string key in values.Keys) {
						myError.UserInfo.Put(key, values[key]);
					}
				} catch (Exception ex) {
					Console.WriteLine("failed to parse amazon error response: " + ex);
				}
			}

			if (myError == null) {
				// A 500 without a parsed body is tagged with AmazonCode InternalError.
				if (theHTTPStatusCode == 500) {
					myError = new FError(S3Service.GetErrorDomain(), FError.S3SERVICE_AMAZON_ERROR, "S3 error 500");
					myError.UserInfo.Put("HTTPStatusCode", 500);
					myError.UserInfo.Put("AmazonCode", "InternalError");
				} else {
					myError = new FError(S3Service.GetErrorDomain(), FError.S3SERVICE_AMAZON_ERROR, "S3 error " + theHTTPStatusCode);
				}
			}
		}
	}
}
