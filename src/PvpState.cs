/*
 * Three PvP levels with explicit values: 0 is peace, 1 is skirmish, 2 is war.
 */
namespace ValheimHouseholds;

public enum PvpState
{
    Peace = 0,
    Skirmish = 1,
    War = 2
}
