namespace DataInterpreter
{
    // Imported by CircleOfDoomView with "using static"; the pit delta is worked out there.
    public static class PitTimeCalculator
    {
    }
}
