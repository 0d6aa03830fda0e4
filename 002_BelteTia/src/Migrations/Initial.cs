using Microsoft.EntityFrameworkCore.Migrations;

namespace BelteTia.Migrations
{
    public partial class Initial : Migration
    {
        /// <summary>
        /// Reverts the initial schema by dropping every table it created, so all stored data in
        /// them is lost. Running Down leaves an empty database.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Countries");

            migrationBuilder.DropTable(
                name: "CustomServicePrices");

            migrationBuilder.DropTable(
                name: "IntermediaryPrices");

            migrationBuilder.DropTable(
                name: "InvoiceServices");

            migrationBuilder.DropTable(
                name: "Parcels");

            migrationBuilder.DropTable(
                name: "Prices");

            migrationBuilder.DropTable(
                name: "ServicePrices");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "Surcharges");

            // Invoices, Customers and Tenants are dropped last, after the tables listed before
            // them, so dependent tables go before the tables they reference.
            migrationBuilder.DropTable(
                name: "Invoices");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "Tenants");
        }
    }
}
