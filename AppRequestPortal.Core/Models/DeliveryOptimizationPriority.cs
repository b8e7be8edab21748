/*
 * Delivery optimization priorities; NotConfigured at zero is the default value here.
 */
namespace AppRequestPortal.Core.Models;

public enum DeliveryOptimizationPriority
{
    NotConfigured = 0,
    Foreground = 1,
    Background = 2
}
