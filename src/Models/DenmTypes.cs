/*
 * Enumerations of coded DENM values: request status, event cause, heading confidence and road
 * kind. Where the codes skip numbers, the values are set explicitly, so a cast to or from int
 * gives the code itself.
 */
namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    // What the DENM service says of a request
    public enum Statustype
    {
        /// <summary>
        /// No explicit values, so Accepted is 0 and each following member is one more, up to
        /// InternalError at 4; reordering the members changes the numbers.
        /// </summary>
        Accepted,
        BadRequest,
        EncodeError,
        Timeout,
        InternalError
    }

    // DENM cause codes
    public enum CauseCodeType
    {
        /// <summary>
        /// Numbers with no member, such as 4, 8 or 13, still cast to this type but match no name.
        /// </summary>
        Reserved = 0,
        TrafficCondition = 1,
        Accident = 2,
        Roadworks = 3,
        Impassability = 5,
        AdverseWeatherConditionAdhesion = 6,
        Aquaplaning = 7,
        HazardousLocationSurfaceCondition = 9,
        HazardousLocationObstacleOnTheRoad = 10,
        HazardousLocationAnimalOnTheRoad = 11,
        HumanPresenceOnTheRoad = 12,
        WrongWayDriving = 14,
        RescueAndRecoveryWorkInProgress = 15,
        AdverseWeatherConditionExtremeWeatherCondition = 17,
        AdverseWeatherConditionVisibility = 18,
        AdverseWeatherConditionPrecipitation = 19,
        SlowVehicle = 26,
        DangerousEndOfQueue = 27,
        VehicleBreakdown = 91,
        PostCrash = 92,
        HumanProblem = 93,
        StationaryVehicle = 94,
        EmergencyVehicleApproaching = 95,
        HazardousLocationDangerousCurve = 96,
        CollisionRisk = 97,
        SignalViolation = 98,
        DangerousSituation = 99
    }

    public enum HeadingConfidenceType
    {
        EqualOrWithinZeroPointOneDegree = 1,
        EqualOrWithinOneDegree = 10,
        OutOfRange = 126,
        Unavailable = 127
    }

    public enum RoadType
    {
        UrbanNoStructuralSeparationToOppositeLanes = 0,
        UrbanWithStructuralSeparationToOppositeLanes = 1,
        NonUrbanNoStructuralSeparationToOppositeLanes = 2,
        NonUrbanWithStructuralSeparationToOppositeLanes = 3
    }
}
