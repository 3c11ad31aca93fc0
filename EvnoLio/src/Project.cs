/*
 * Response shapes read from the API with Newtonsoft.Json: a project with its variants, programs
 * and space types, plus organizations, memberships, OAuth2 user info and an SSO code. Every field
 * is a settable property mapped by JsonProperty, so a field missing from the JSON stays null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
	/// <summary>
	/// A project as the API returns it; list endpoints leave out programs and space types.
	/// </summary>
	public class Project
	{
		/// <summary>
		/// ZensavoDataPackage fetches plan object templates with this Id, falling back to the
		/// variant's ProjectId when the package has no Project.
		/// </summary>
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("ownerId")]
		public string OwnerId { get; set; }

		[JsonProperty("ownerType")]
		public string OwnerType { get; set; }

		/// <summary>
		/// A list missing from the response deserializes to null, not to an empty list.
		/// </summary>
		[JsonProperty("variants")]
		public List<Variant> Variants { get; set; }

		[JsonProperty("programs")]
		public List<Program> Programs { get; set; }

		[JsonProperty("spaceTypes")]
		public List<SpaceType> SpaceTypes { get; set; }
	}

	public class Organization
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }
	}

	public class Membership
	{
		[JsonProperty("role")]
		public string Role { get; set; }

		[JsonProperty("organizationId")]
		public string OrganizationId { get; set; }
	}

	/// <summary>
	/// Color is an HTML colour string.
	/// </summary>
	public class Program
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("displayName")]
		public string DisplayName { get; set; }

		[JsonProperty("color")]
		public string Color { get; set; }
	}

	public class SpaceType
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("displayName")]
		public string DisplayName { get; set; }

		[JsonProperty("color")]
		public string Color { get; set; }
	}

	public class Oauth2UserInfo
	{
		/// <summary>
		/// Sub is mapped from the OpenID Connect subject claim name.
		/// </summary>
		[JsonProperty("sub")]
		public string Sub { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		[JsonProperty("username")]
		public string Username { get; set; }
	}

	public class SSOCode
	{
		[JsonProperty("code")]
		public string Code { get; set; }
	}
}
