/*
 * Kinds of failure that error responses report: Validation, NotFound or Unauthorized.
 */
namespace Plugin.App.Enums;

public enum ErrorType
{
    Validation,
    NotFound,
    Unauthorized
}
