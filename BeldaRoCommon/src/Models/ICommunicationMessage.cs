/*
 * Empty base class for every message, and the only type family StreamMessenger sends or returns.
 */
using System.ComponentModel.DataAnnotations;

namespace BeldaRo.Common.Models
{
    public class ICommunicationMessage
    {
    }
}
