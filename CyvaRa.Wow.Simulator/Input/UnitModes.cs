/*
 * Unit selection modes over self, master and pets; Self is the zero value.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum UnitModes
    {
        Self,
        Master,
        Pet,
        MasterAndPet,
        SpecificPets,
        MasterAndSpecificPets,
        PetConditional
    }
}
