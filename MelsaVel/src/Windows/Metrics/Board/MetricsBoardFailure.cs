/*
 * Exception type for failures raised by the metrics board.
 */
using System;

namespace MelsaVel.Source.Windows.Metrics.Board;

public sealed class MetricsBoardFailure(string message) : Exception(message);
