# Azure network: a resource group holding a virtual network on {cidr_block} with two subnets.
# AzureProvider fills the placeholders in braces.

terraform {
  required_providers {
    azurerm = { source = "hashicorp/azurerm" }
  }
}

provider "azurerm" {
  features {}
}

resource "azurerm_resource_group" "main" {
  name     = "{resource_name}-rg"
  location = "{region}"
}

resource "azurerm_virtual_network" "main" {
  name                = "{resource_name}"
  address_space       = ["{cidr_block}"]
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name
}

resource "azurerm_subnet" "subnet_1" {
  name                 = "{resource_name}-subnet-1"
  resource_group_name  = azurerm_resource_group.main.name
  virtual_network_name = azurerm_virtual_network.main.name
  address_prefixes     = ["{subnet_cidr_1}"]
}

resource "azurerm_subnet" "subnet_2" {
  name                 = "{resource_name}-subnet-2"
  resource_group_name  = azurerm_resource_group.main.name
  virtual_network_name = azurerm_virtual_network.main.name
  address_prefixes     = ["{subnet_cidr_2}"]
}

output "resource_id" {
  value = azurerm_virtual_network.main.id
}

output "subnet_1_id" {
  value = azurerm_subnet.subnet_1.id
}

output "subnet_2_id" {
  value = azurerm_subnet.subnet_2.id
}
