/*
 * Replaces the account services client library's data transfer objects: the members that src
 * uses, read and written as JSON.
 */
using System.Collections.Generic;

namespace Lorvinix.AccountServices.V1.Client.Dtos.Users
{
	public sealed class UserDto
	{
		public int? Id { get; set; }
		public PrivacyPairDto<string> Email { get; set; }
		public PrivacyPairDto<string> Alias { get; set; }
	}

	/// <summary>
	/// A value together with who may see it.
	/// </summary>
	public sealed class PrivacyPairDto<T>
	{
		public T Value { get; set; }

		public static implicit operator PrivacyPairDto<T>(T value)
		{
			return new PrivacyPairDto<T> { Value = value };
		}
	}
}

namespace Lorvinix.AccountServices.V1.Client.Dtos.Groups
{
	public sealed class GroupDto
	{
		public int? GroupId { get; set; }
		public string Name { get; set; }
	}

	public sealed class GroupCollectionDto
	{
		public List<GroupDto> Groups { get; set; }
		public int? Start { get; set; }
		public int? Count { get; set; }
		public int? Total { get; set; }
	}
}

namespace Lorvinix.AccountServices.OAuth.Client.Dtos
{
	public sealed class UserAccessCredentialsDto
	{
		public int UserId { get; set; }
		public int? ImpersonatorId { get; set; }
		public CredentialsDto AccessCredentials { get; set; }
	}

	public sealed class CredentialsDto
	{
		public string Token { get; set; }
		public string Secret { get; set; }
	}
}
