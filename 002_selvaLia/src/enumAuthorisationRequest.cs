/*
 * Declares the two kinds of authorisation request, View and Change.
 */
namespace selvaLia
{
    public enum enumAuthorisationRequest
    {
        /// <summary>
        /// Implicitly zero, so it is the enum's default value.
        /// </summary>
        View,
        Change
    }

}
