/*
 * Reads the account settings (country, cloud, user and password) from the application's
 * appSettings configuration; each getter returns null when its key is absent.
 */
using System;
using System.Configuration;

namespace HideMe {
	public class Account {
		public static String LoadCountry() {
			return ConfigurationManager.AppSettings["country"];
		}

		public static String LoadCloud() {
			return ConfigurationManager.AppSettings["cloud"];
		}

		public static String LoadUser() {
			return ConfigurationManager.AppSettings["user"];
		}

		public static String LoadPassword() {
			return ConfigurationManager.AppSettings["password"];
		}
	}
}
