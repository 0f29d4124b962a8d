using System;
using System.Collections.Generic;
using EARfit5.Models;

namespace EARfit5.Database
{
    /// <summary>
    /// The results store: companies, people, devices, sessions and their fit tests.
    /// </summary>
    public class ResultsDB : DocumentStore
    {
        public static ResultsDB Instance { get; } = new ResultsDB();

        private ResultsDB() : base("Results")
        {
        }

        public void VersionListUpdate(List<VersionResults> list) { ListUpdate<VersionResults, Guid>(list); }
        public void CompanyListUpdate(List<Company> list) { ListUpdate<Company, Guid>(list); }
        public void OperatorListUpdate(List<Operator> list) { ListUpdate<Operator, Guid>(list); }
        public void SpeakerListUpdate(List<Speaker> list) { ListUpdate<Speaker, Guid>(list); }
        public void UpdateMicrophoneList(List<Microphone> list) { ListUpdate<Microphone, Guid>(list); }
        public void SessionListUpdate(List<Session> list) { ListUpdate<Session, Guid>(list); }
        public void FitTestListUpdate(List<FitTest> list) { ListUpdate<FitTest, Guid>(list); }

        /// <summary>
        /// As the other updates; the conversion passes false for synchronize, and nothing here
        /// synchronises.
        /// </summary>
        public void EmployeeListUpdate(List<Employee> list, bool synchronize) { ListUpdate<Employee, Guid>(list); }
    }
}
