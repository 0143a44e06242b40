/*
 * Immutable records for the JSON bodies this client exchanges: login tokens with the signed-in
 * user, chats, and messages with their author.
 */
namespace Msg.WindowsClient.Models;

public sealed record UserDto(string Id, string Email, string DisplayName);
public sealed record TokenResponse(string AccessToken, string RefreshToken, UserDto User);
public sealed record AuthorDto(string Id, string DisplayName);
public sealed record ChatDto(string Id, string? Title, string Type);
public sealed record MessageDto(string Id, string Content, DateTime CreatedAt, AuthorDto Author);
