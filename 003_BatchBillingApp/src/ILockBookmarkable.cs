/*
 * Declares a contract for types that can produce a string bookmark by calling Bookmark.
 */
namespace BatchBilling.App;

public interface ILockBookmarkable
{
    string Bookmark();
}
