/*
 * Entities validate themselves and yield strings, with a flag for the create case.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Input
{
    public interface IValidatedEntity
    {
        IEnumerable<string> ValidateAll(bool create);
    }
}
