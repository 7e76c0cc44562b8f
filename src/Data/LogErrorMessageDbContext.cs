/*
 * Maps log error records onto one SQLite table in a database whose connection string is named
 * LogErrorMessageDB, apart from the event database. Like the event context, each instance reads
 * appsettings.json from the base directory when it is configured. The columns repeat an event
 * instance's fields alongside a log time and an error message.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Microsoft.Extensions.Configuration;


namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class LogErrorMessageDbContext : DbContext 
    {
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            IConfiguration config = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            var connectionString = config.GetConnectionString("LogErrorMessageDB");
            optionsBuilder.UseSqlite(connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
         
            modelBuilder.Entity<LogErrorMessage>().ToTable("LogErrorMessages");
            modelBuilder.Entity<LogErrorMessage>(entity =>
            {
                // Id alone is the key, so EventInstanceID below is an ordinary column and several
                // log rows may name the same event.
                entity.HasKey(e => e.Id);
                entity.Property(e => e.LogTimeUTC);
                entity.Property(e => e.ErrorMessage);
                entity.Property(e => e.EventInstanceID);
                entity.Property(e => e.EventCode);
                entity.Property(e => e.EventTitle);
                entity.Property(e => e.Description);
                entity.Property(e => e.SentToOmnia);
                entity.Property(e => e.EventType);
                entity.Property(e => e.EventSubType);
                entity.Property(e => e.X);
                entity.Property(e => e.Y);
                entity.Property(e => e.StartTime);
                entity.Property(e => e.EndTime);
                entity.Property(e => e.UpdateTime);
                entity.Property(e => e.Severity);
                entity.Property(e => e.Status);
                entity.Property(e => e.JsonMessage);
            });

            base.OnModelCreating(modelBuilder);
        }
    }
}
