/*
 * Copies a Google user location into a LocationBase: the country comes from the organization, Area
 * becomes the city, building, floor, section and desk fill the finer fields, and an Area of "desk"
 * in any case gives a blank city.
 */
using System;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqUtilsNET;
using MqCenCore;

namespace RecordImporter
{
    class GoogleLocation
    {
        public static LocationBase ComvertTo(UserLocation glocation, OrganizationAccount Organization)
        {
            LocationBase newAddr = new MqUtilsNET.LocationBase();
            newAddr.Country = Organization.ResolveCountry();
            newAddr.City   = glocation.Area;
            if (newAddr.City != null && newAddr.City.ToLower() == "desk")
                newAddr.City = "";

            newAddr.Building_School = glocation.BuildingId;
            newAddr.Floor = glocation.FloorName;
            newAddr.Room = glocation.FloorSection;

            newAddr.RoomSubLocation = glocation.DeskCode;
            return newAddr;


        }

    }
}
