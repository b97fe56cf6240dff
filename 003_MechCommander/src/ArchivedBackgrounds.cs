/// <summary>
/// Backgrounds of the MechWarrior 2 shell in its database, named by the line each one shows:
/// the archive's (Wolf, Jade Falcon), the training's and the briefing's (Wolf, Jade Falcon,
/// the Ghost Bears). No file in the tree records their item numbers; these values are
/// unknown and only keep the seven apart.
/// </summary>
public enum ArchivedBackgrounds
{
    KeepTheDogsTrained = 1,
    FullRearmAndRepair = 2,
    IBelieveYouHaveAQueryForMe = 3,
    SayNoMore = 4,
    WeNeedMasakasWhereverHeIs = 5,
    StraightSensorSweepMoveOut = 6,
    FinalBriefingOrderlyMovementWestward = 7,
}
