/*
 * Classifies a user-agent string into a browser type and a decimal version by trying regular
 * expressions in a fixed order. The first pattern that matches sets both values, and a string that
 * no pattern matches keeps Unknown and zero.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

internal class BrowserDetector {

	public enum BrowserType {
		WinIE,
		MacIE,
		Firefox,
		Opera,
		Safari,
		Chrome,
		Unknown
	}

	private BrowserType type = BrowserType.Unknown;
	private decimal version;

	public BrowserDetector(string userAgent) {
		if( UploadHelper.IsNullOrEmpty(userAgent) ) return;
		// The order matters because an Opera string can also carry Chrome and Safari tokens:
		// "...Chrome/120.0 Safari/537.36 OPR/106.0" must hit this pattern first to give Opera
		// 106.0.
		if( Detect(userAgent, BrowserType.Opera, @"(?:Opera|OPR)[/ ](\d+(?:\.\d+)?)") ) return;
		if( Detect(userAgent, BrowserType.Chrome, @"Chrome/(\d+(?:\.\d+)?)") ) return;
		if( Detect(userAgent, BrowserType.Safari, @"Version/(\d+(?:\.\d+)?).*Safari/") ) return;
		if( Detect(userAgent, BrowserType.Firefox, @"Firefox/(\d+(?:\.\d+)?)") ) return;
		// The Mac or Windows flavour is chosen from a "Mac" substring before either IE pattern is
		// tried; "Trident/7.0; rv:11.0" has no MSIE token and reaches the last pattern as WinIE
		// 11.0.
		BrowserType ie = userAgent.IndexOf("Mac") != -1 ? BrowserType.MacIE : BrowserType.WinIE;
		if( Detect(userAgent, ie, @"MSIE (\d+(?:\.\d+)?)") ) return;
		Detect(userAgent, ie, @"Trident/.*rv:(\d+(?:\.\d+)?)");
	}

	private bool Detect(string userAgent, BrowserType browser, string pattern) {
		Match m = Regex.Match(userAgent, pattern);
		if( !m.Success ) return false;
		type = browser;
		// The invariant culture makes "9.80" parse as 9.80 whatever the server's culture; group 1
		// is the captured number in every pattern.
		version = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
		return true;
	}

	public BrowserType Type {
		get { return type; }
	}

	public decimal Version {
		get { return version; }
	}
}
