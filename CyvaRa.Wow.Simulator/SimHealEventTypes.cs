/*
 * Heal event kinds; Light is the zero value, so unset reads as Light.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum SimHealEventTypes
    {
        Light,
        Normal,
        Tank,
        Aoe
    }
}
