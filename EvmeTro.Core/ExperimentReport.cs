/*
 * Declares enums naming an experiment's phases and its possible outcome verdicts.
 */
namespace EvmeTro.Core;

public enum ExperimentPhase { Baseline, Applying, Optimized, Complete, Abandoned }
public enum Verdict { NotEnoughRuns, NotComparable, Improved, Regression, NoMeasurableEffect }
