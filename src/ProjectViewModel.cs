/*
 * Exposes a list of projects, an optional preselected project and the current environment version
 * for binding. The constructor copies the given list into an ObservableCollection, so later
 * changes to the original list are not seen. Every setter raises PropertyChanged, even when the
 * value is unchanged.
 */
using ObveRa.Common.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObveRa.Common
{
    public class ProjectViewModel : ViewModelBase
    {
        private ObservableCollection<Project> projects;
        private Project selectedProject;
        private string version;
        public Project SelectedProject
        {
            get => selectedProject;
            set { selectedProject = value; OnPropertyChanged(nameof(SelectedProject)); }
        }
        public ObservableCollection<Project> Projects
        {
            get => projects;
            set { projects = value; OnPropertyChanged(nameof(Projects)); }
        }
        public string Version
        {
            get => version;
            set { version = value; OnPropertyChanged(nameof(Version)); }
        }
        /// <summary>
        /// A null projectsList makes the ObservableCollection constructor throw. The version is
        /// read once here and is not refreshed afterwards.
        /// </summary>
        public ProjectViewModel(List<Project> projectsList, Project? selectedProject = null)
        {
            version = ConfigurationManager.VersionEnvironment;
            projects = new ObservableCollection<Project>(projectsList);
            if (selectedProject != null)
            {
                SelectedProject = selectedProject;
            }
        }
    }
}
