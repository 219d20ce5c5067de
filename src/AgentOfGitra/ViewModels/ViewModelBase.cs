/*
 * Common base that gives view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace AgentOfGitra.ViewModels;
public class ViewModelBase : ObservableObject;
